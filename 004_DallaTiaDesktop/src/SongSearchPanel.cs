using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using DallaTia.Catalog;
using DallaTia.Desktop.Player;
using DallaTia.Desktop.Screens;
using DallaTia.Desktop.Engine;
using DallaTia.Models;
using DallaTia.Playback;
using DallaTia.Settings;
using DallaTia.Singers;
using DallaTia.Music;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace DallaTia.Desktop;

/// <summary>
/// Searches the catalog and hands the found songs to the rotation screen
/// with "Add to Singer" or a double click.
/// </summary>
public sealed partial class SongSearchPanel : UserControl
{
    private const int SongsAtATime = 100;
    private const int RowsLeftToLoadMore = 20;
    private const double DragDistance = 6d;
    private readonly CatalogService _catalog;
    private readonly RotationScreen _rotation;
    private readonly PlayerPanel _player;
    private readonly IDesktopEngine _engine;
    private readonly SilenceFinder _silenceFinder;
    private readonly SingerService _singers;
    private readonly AppEvents _events;
    private readonly UserSettingsStore _settings;
    private readonly FontScaler _fonts;
    private readonly MusicLibrary _music;
    private readonly MusicPlayer _musicPlayer;
    private readonly SongDrag _drag;
    private readonly SoundEffectsPlayer _effects;

    private readonly CheckBox _audioOnly = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        MinWidth = 0,
        Padding = new Avalonia.Thickness(0)
    };
    private readonly TextBox _search = new() { PlaceholderText = "Search songs by title, artist or disc" };
    private readonly Button _add = new() { Content = "Add to Singer", FontSize = 13, Padding = new Avalonia.Thickness(10, 3) };
    private readonly DataGrid _songs;
    private readonly DataGridColumn _artistColumn;
    private readonly DataGridColumn _songColumn;
    private readonly DataGridColumn _discColumn;
    private readonly TextBlock _status = new() { Margin = new Avalonia.Thickness(4, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly DispatcherTimer _searchDelay = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly MenuItem _playNow = new() { Header = "Play Now" };
    private readonly MenuItem _saveForSinger = new() { Header = "Save to a Singer or Set List..." };
    private readonly MenuItem _addToFiller = new() { Header = "Add to Filler" };
    private readonly MenuItem _playNextInFiller = new() { Header = "Play Next in Filler" };
    private readonly MenuItem _addToQuickActions = new() { Header = "Add to Quick Actions" };
    private readonly MenuItem _swapNames = new() { Header = "Swap Artist and Title" };
    private readonly MenuItem _removeComma = new() { Header = "Remove Comma from Artist" };
    private readonly MenuItem _findSilence = new() { Header = "Find Silence" };
    private readonly MenuItem _showFile = new() { Header = ShowFileText };
    private readonly MenuItem _resetColumns = new() { Header = "Reset Columns" };
    private readonly List<(DataGridColumn Column, DataGridLength Width, int Order)> _columnDefaults = new();
    private ObservableCollection<SongRow> _found = new();
    private CancellationTokenSource? _searching;

    // What the shown results were searched with, so scrolling the grid can
    // load the songs the first screen left out.
    private string _shownSearch = "";
    private bool _shownAudioOnly;
    private int _shownMatches;
    private CatalogSort _shownSort;
    private bool _loadingMore;
    private CatalogSort _sort = CatalogSort.Default;

    // The empty-box view shows every song instead of asking for a search:
    // a current settings copy, so toggling it takes effect right away.
    private bool _showingAllSongs;

    // Whether a file is plain audio, remembered so the same files aren't
    // read over again, song after song.
    private readonly Dictionary<string, bool> _audioOnlyFiles = new(StringComparer.OrdinalIgnoreCase);

    public SongSearchPanel(CatalogService catalog, RotationScreen rotation, PlayerPanel player,
        IDesktopEngine engine,
        SilenceFinder silenceFinder, SingerService singers, AppEvents events, UserSettingsStore settings,
        MusicLibrary music, MusicPlayer musicPlayer, SongDrag drag,
        SoundEffectsPlayer effects, FontScaler fonts)
    {
        _catalog = catalog;
        _rotation = rotation;
        _player = player;
        _engine = engine;
        _silenceFinder = silenceFinder;
        _singers = singers;
        _events = events;
        _settings = settings;
        _music = music;
        _musicPlayer = musicPlayer;
        _drag = drag;
        _effects = effects;
        _fonts = fonts;
        ToolTip.SetTip(_audioOnly, "Unticked, karaoke songs are listed; ticked, "
            + "only plain audio (an MP3 with no lyrics), such as filler music: drag it to the Filler screen");
        _songs = FontScaler.RememberColumns(Look.Table(
            ("Artist", nameof(SongRow.ArtistName), Look.Share(2)),
            ("Song", nameof(SongRow.SongName), Look.Share(3)),
            ("Disc", nameof(SongRow.DiscName), Look.Pixels(110))), "Song search");
        _artistColumn = _songs.Columns[0];
        _songColumn = _songs.Columns[1];
        _discColumn = _songs.Columns[2];
        // The two icon columns go in front after the named columns are fetched by index, so
        // indexes 0 to 2 still point at Artist, Song and Disc.
        _songs.Columns.Insert(0, TypeColumn());
        _songs.Columns.Insert(1, SilenceColumn());
        // Widths and order are taken after all five columns exist, so Reset Columns puts back this
        // starting layout.
        foreach (var column in _songs.Columns)
            _columnDefaults.Add((column, column.Width, column.DisplayIndex));
        _songs.ItemsSource = _found;
        // Greyed at half opacity when the song is unreadable; rows are re-made by RefreshRows so
        // this runs again when that changes.
        _songs.LoadingRow += (_, e) =>
            e.Row.Opacity = (e.Row.DataContext is SongRow row && row.Song!.Unreadable) ? 0.5 : 1;
        SetUpSorting();
        var searchRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 6 };
        Look.Put(searchRow, _audioOnly, 0, 0);
        Look.Put(searchRow, _search, 0, 1);
        Look.Put(searchRow, _add, 0, 2);
        var layout = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            Margin = new Avalonia.Thickness(6), RowSpacing = 4
        };
        Look.Put(layout, searchRow, 0, 0);
        Look.Put(layout, _songs, 1, 0);
        Look.Put(layout, _status, 2, 0);
        Content = layout;

        _songs.DoubleTapped += async (_, e) =>
        {
            if (!Look.IsOnRow(e)) return;
            if (Selected is { } song)
                await _rotation.AddChosenSongAsync(song);
        };
        _add.Click += async (_, _) =>
        {
            if (Selected is { } song)
                await _rotation.AddSongAsync(song);
        };
        _songs.SelectionChanged += (_, _) => ShowButtons();
        _rotation.StateChanged += (_, _) =>
        {
            ShowButtons();
            // The rotation screen asks if a song is readable before letting a
            // singer have it, so a file that has failed since being found is
            // greyed out like any other unreadable song.
            RefreshRows(row => row.ShownUnreadable != row.Song!.Unreadable);
        };
        SetUpMenu();
        WatchForSongDrags();
        // Each keystroke restarts the 250 ms wait, so a search runs once typing pauses.
        _search.TextChanged += (_, _) => { _searchDelay.Stop(); _searchDelay.Start(); };
        // Stopped on the first tick so one pause gives one search.
        _searchDelay.Tick += async (_, _) => { _searchDelay.Stop(); await SearchAsync(); };
        _audioOnly.IsCheckedChanged += async (_, _) => await SearchAsync();
        // The catalog can change off the UI thread, so the search is posted to it.
        _catalog.CatalogChanged += (_, _) => Dispatcher.UIThread.Post(async () => await SearchAsync());

        _silenceFinder.SilenceFound += (_, e) => Dispatcher.UIThread.Post(() => OnSilenceFound(e));

        // The empty search's view follows the settings: a song list to browse
        // through, or the usual prompt to type something.
        _showingAllSongs = _settings.Settings.ShowAllSongsWhenSearchEmpty;
        _settings.Changed += async (_, _) =>
        {
            var allNow = _settings.Settings.ShowAllSongsWhenSearchEmpty;
            // Only a real change of this setting searches again, and only while the box is empty,
            // since a typed search looks the same either way.
            if (allNow == _showingAllSongs) return;
            _showingAllSongs = allNow;
            if (string.IsNullOrWhiteSpace(_search.Text))
                await SearchAsync();
        };
        ShowButtons();
    }

    private static string ShowFileText => OperatingSystem.IsMacOS()
        ? "Show in Finder" : "Open Containing Folder";


    private CatalogSong? Selected => (_songs.SelectedItem as SongRow)?.Song;

    public void ShowStatus(string message)
    {
        _status.Text = message;
    }

    public async Task LoadAsync()
    {
        await SearchAsync();
        // A second search, after the audio-only songs have been found, so
        // the plain-audio songs show as such.
        try
        {
            // A true answer means more songs are now known to be plain audio, so the list is made
            // again to show their icons.
            if (await _catalog.FindAudioOnlyAsync())
                await SearchAsync();
        }
        catch (Exception) { /* the first search's results stay */ }
    }

    private async Task SearchAsync()
    {
        _searching?.Cancel();
        var searching = _searching = new CancellationTokenSource();
        try
        {
            var text = _search.Text ?? "";
            var audioOnly = _audioOnly.IsChecked == true;
            var sort = _sort;
            // With nothing to search for, the box can still show a set amount
            // of songs to browse - the full list, or the audio-only songs when
            // the box is ticked.
            var listing = (!string.IsNullOrWhiteSpace(text) || _settings.Settings.ShowAllSongsWhenSearchEmpty)
                          || audioOnly;
            var kind = audioOnly ? SongKind.AudioOnly : SongKind.Karaoke;
            var matches = await _catalog.CountAsync(text, searching.Token, kind);
            var found = listing && matches > 0
                ? await _catalog.SearchAsync(text, after: null, limit: SongsAtATime, cancellationToken: searching.Token,
                    kind: kind, sort: sort)
                : new List<CatalogSong>();
            // Checked before any field is touched, so a search overtaken while awaiting never
            // overwrites the newer search's results or status.
            if (searching.IsCancellationRequested) return;
            _shownSearch = text;
            _shownAudioOnly = audioOnly;
            _shownSort = sort;
            // When nothing is listed (an empty box with the full list turned off), the shown count
            // is zero, so scrolling never loads more. The status still reports the catalog's count
            // through matches.
            _shownMatches = listing ? matches : 0;
            // A new collection, not a cleared one, so a LoadMoreAsync still running holds the old
            // list and its reference check sees the swap.
            _found = new ObservableCollection<SongRow>(found.Select(song => new SongRow(song, IsAudioOnly(song))));
            _songs.ItemsSource = _found;
            ShowButtons();
            _status.Text = DescribeSearch(text, listing, matches);
        }
        catch (OperationCanceledException) { /* a newer search is ahead */ }
        catch (Exception ex) { _status.Text = "Search failed"; await Dialogs.ShowAsync(this, ex.GetBaseException().Message, "Search Error"); }
        finally
        {
            // Only the search that is still the latest clears the field; an older one finishing
            // late must leave the newer search's source in place, or LoadMoreAsync would stop
            // seeing a search under way.
            if (ReferenceEquals(_searching, searching)) _searching = null;
            searching.Dispose();
        }
    }

    // Scrolling near the end loads the next batch of the same search, until
    // every match is in the list.
    private async Task LoadMoreAsync()
    {
        // No batch is fetched while a search is running, while another batch is loading, or once
        // every match is listed. With no matches at all, _found is empty and nothing is asked for.
        if (_loadingMore || _searching != null || _found.Count == 0 || _found.Count >= _shownMatches) return;
        _loadingMore = true;
        var found = _found;
        try
        {
            // The next batch starts after the last row shown, with the search text, kind and sort
            // the shown list was made with, not the current box and tick. So a half-typed search
            // can't mix two result sets.
            var more = await _catalog.SearchAsync(_shownSearch, after: found[^1].Song!,
                limit: SongsAtATime,
                kind: _shownAudioOnly ? SongKind.AudioOnly : SongKind.Karaoke, sort: _shownSort);
            // The list captured before the await is compared with the live one. If a new search
            // swapped it out meanwhile, these songs belong to the old search and are dropped.
            if (!ReferenceEquals(found, _found)) return; // a newer search replaced the list
            foreach (var song in more)
                found.Add(new SongRow(song, IsAudioOnly(song)));
            _status.Text = DescribeSearch(_shownSearch, true, _shownMatches);
        }
        catch (Exception ex)
        {
            _status.Text = "Couldn't load more songs: " + ex.GetBaseException().Message;
        }
        finally
        {
            _loadingMore = false;
        }
    }

    private string DescribeSearch(string text, bool listing, int matches)
    {
        // The empty-box cases come first so a zero count there names an empty catalog or no plain
        // audio, not "No matches".
        string counts = (string.IsNullOrWhiteSpace(text), listing) switch
        {
            (true, _) when matches == 0 && _shownAudioOnly =>
                "No plain audio in the catalog - an MP3 with no lyrics beside it is plain audio",
            (true, _) when matches == 0 => "Catalog is empty - add your library's folders with the Catalog button on the left",
            (true, true) => matches == 1 ? "1 song" : $"{matches:N0} songs",
            (_, false) when matches == 1 => "Type to search 1 song",
            (_, false) => $"Type to search {matches:N0} songs",
            _ => matches switch { 0 => "No matches", 1 => "1 match", _ => $"{matches:N0} matches" }
        };
        // The count runs from matches, not from what is loaded; with 350 matches and 100 loaded
        // this reads "350 matches (showing 100 - scroll down for more)".
        return listing && _found.Count < matches
            ? $"{counts} (showing {_found.Count:N0} - scroll down for more)" : counts;
    }

    // Sorting a column sorts the whole catalog and reloads from the top, so
    // scrolling down through LoadMoreAsync loads the next batch of the same
    // ordering.
    private void SetUpSorting()
    {
        _songs.CanUserSortColumns = true;
        _songs.Sorting += async (_, e) =>
        {
            // Handled, so the grid never sorts the loaded rows itself: those are only the first
            // batches, and the catalog sorts the whole list.
            e.Handled = true;
            CatalogSortColumn? clicked = e.Column == _artistColumn ? CatalogSortColumn.Artist
                : e.Column == _songColumn ? CatalogSortColumn.Song
                : e.Column == _discColumn ? CatalogSortColumn.Disc : null;
            // The icon and silence columns have no catalog sort, so clicks on them are ignored.
            if (clicked is not { } column) return;
            // Clicking the sorted column again flips the direction; any other column starts
            // ascending. Descending only follows when the same column was ascending.
            _sort = new CatalogSort(column, _sort.Column == column && !_sort.Descending);
            ShowSort();
            await SearchAsync();
        };
        _songs.LoadingRow += async (_, e) =>
        {
            // A row within 20 of the end asks for more; with 100 songs a batch, showing row 80 of
            // 100 loads songs 101 to 200. LoadMoreAsync's own checks stop the many rows that load
            // at once from fetching twice.
            if (e.Row.Index >= _found.Count - RowsLeftToLoadMore)
                await LoadMoreAsync();
        };
        ShowSort();
    }

    // Column headers show which column the songs are sorted by.
    private void ShowSort()
    {
        foreach (var (column, name, sort) in new[]
        {
            (_artistColumn, "Artist", CatalogSortColumn.Artist),
            (_songColumn, "Song", CatalogSortColumn.Song),
            (_discColumn, "Disc", CatalogSortColumn.Disc)
        })
        {
            column.Header = _sort.Column == sort
                ? name + (_sort.Descending ? " ▼" : " ▲") : name;
        }
    }

    private void ShowButtons()
    {
        var song = Selected;
        _add.Content = _rotation.AddButtonText;
        _add.IsEnabled = song is not null && _rotation.CanAddSong;
    }

    private void SetUpMenu()
    {
        _playNow.Click += async (_, _) =>
        {
            if (Selected is { } song)
                await PlayNowAsync(song);
        };
        _saveForSinger.Click += async (_, _) => await RunAsync(SaveForSingerAsync);
        _addToFiller.Click += async (_, _) => await RunAsync(AddToFillerAsync);
        _playNextInFiller.Click += async (_, _) => await RunAsync(PlayNextInFillerAsync);
        _addToQuickActions.Click += (_, _) => AddToQuickActions();
        _swapNames.Click += async (_, _) => await RunAsync(SwapNamesAsync);
        _removeComma.Click += async (_, _) => await RunAsync(RemoveCommaAsync);
        _findSilence.Click += async (_, _) => await FindSilenceAsync();
        _showFile.Click += async (_, _) => await ShowFileAsync();
        _resetColumns.Click += (_, _) => ResetColumns();
        var menu = new ContextMenu
        {
            Items =
            {
                _playNow,
                new Separator(),
                _saveForSinger,
                _addToFiller,
                _playNextInFiller,
                _addToQuickActions,
                new Separator(),
                _swapNames,
                _removeComma,
                _findSilence,
                new Separator(),
                _showFile,
                new Separator(),
                _resetColumns
            }
        };
        menu.Opening += (_, _) =>
        {
            var song = Selected;
            _playNow.IsEnabled = song != null;
            _saveForSinger.IsEnabled = song != null;
            _findSilence.IsEnabled = song != null;
            _showFile.IsEnabled = song != null;
            _swapNames.IsEnabled = song?.ArtistName?.Length > 0;
            _removeComma.IsEnabled = song != null && !song.NamesSwapped
                && ArtistNames.HasComma(song.ArtistName);
            // The Filler items are hidden along with the filler music when
            // the user hides it.
            var music = !_settings.Settings.HideMusic && song != null && MusicLibrary.CanAdd(song.FilePath);
            _addToFiller.IsVisible = music;
            _playNextInFiller.IsVisible = music;
            _addToQuickActions.IsVisible = !_settings.Settings.HideQuickActions
                                           && song != null && MusicLibrary.CanAdd(song.FilePath);
        };
        _songs.ContextMenu = menu;
        // Right-clicking a song selects it first, so the items act on the row
        // under the pointer instead of one left over from an earlier action.
        _songs.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(_songs).Properties.IsRightButtonPressed) return;
            // Tunnel routing with handled events included, so the row is selected before the grid
            // or the menu handle the press.
            if ((e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true)?.DataContext is SongRow row)
                _songs.SelectedItem = row;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    private async Task RunAsync(Func<Task> operation)
    {
        try { await operation(); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            await Dialogs.ShowAsync(this, ex.GetBaseException().Message, "Error");
        }
    }

    private async Task PlayNowAsync(CatalogSong song)
    {
        await _player.PlayAsync(new NowPlaying("", song.SongName, song.ArtistName, song.DiscName, song.FilePath, null,
            null, song.LeadingSilenceEndMs, song.TrailingSilenceStartMs));
        _silenceFinder.SongAdded(song.FilePath);
    }

    private async Task SaveForSingerAsync()
    {
        if (Selected is { } song
            && await SavedSingerChoiceWindow.SaveSongAsync(this, song, _singers, _events) is { } saved)
            _status.Text = saved;
    }

    private async Task AddToFillerAsync()
    {
        var song = Selected;
        if (song is null || !MusicLibrary.CanAdd(song.FilePath)) return;
        var added = await _music.AddAsync(new[] { song.FilePath });
        _status.Text = added > 0 ? $"Added {song.SongName} to the filler music" : $"{song.SongName} is already in the filler music";
        if (added > 0) _events.RaiseMusicChanged();
    }

    // Quick Actions' first empty sound button takes the song.
    private void AddToQuickActions()
    {
        var song = Selected;
        if (song is null || !MusicLibrary.CanAdd(song.FilePath)) return;
        // The 12 sound buttons are checked first, so the same file never takes two.
        if (Enumerable.Range(0, 12).Any(i =>
            string.Equals(_effects.Get(i)?.FilePath, song.FilePath, StringComparison.OrdinalIgnoreCase)))
        {
            _status.Text = $"{song.SongName} is already on Quick Actions";
            return;
        }
        if (_effects.FirstEmpty is not { } index)
        {
            _status.Text = "Quick Actions' sound buttons are all in use: clear one there first (right-click it, Clear)";
            return;
        }
        _effects.Set(index, new SoundEffect(song.SongName, song.FilePath));
        // A failed save of the settings leaves the button set for this session; only disk and
        // permission errors are swallowed.
        try { _settings.Save(); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        _status.Text = $"Added {song.SongName} to Quick Actions";
    }

    // Plays straight after the current filler song when the filler music is
    // playing, or is cued to start the filler music when it isn't.
    private async Task PlayNextInFillerAsync()
    {
        var song = Selected;
        if (song is null || !MusicLibrary.CanAdd(song.FilePath)) return;
        bool playing = _musicPlayer.IsSounding;
        var currentTrack = _musicPlayer.Current;
        // Checked only while the filler is sounding: a cued but silent current track can still be
        // put next.
        if (playing && string.Equals(currentTrack?.FilePath, song.FilePath, StringComparison.OrdinalIgnoreCase))
        {
            _status.Text = $"{song.SongName} is playing as the filler music now";
            return;
        }
        var track = await _music.PutNextAsync(song.FilePath, currentTrack?.Id, playing);
        if (track is null) return;
        // With nothing playing, the track is cued instead of put after a playing one.
        if (!playing) _musicPlayer.Cue(track); // readied to start the filler with this song
        _status.Text = playing ? $"{song.SongName} plays next in the filler music"
            : $"{song.SongName} is ready to play as the filler music";
        _events.RaiseMusicChanged();
    }

    private async Task SwapNamesAsync()
    {
        if (Selected is not { } song || !await _catalog.SwapNamesAsync(song.Id)) return;
        _events.RaiseSingersChanged();
        _events.RaiseRotationChanged();
    }

    private async Task RemoveCommaAsync()
    {
        if (Selected is not { } song || !await _catalog.FixArtistCommaAsync(song.Id)) return;
        _events.RaiseSingersChanged();
        _events.RaiseRotationChanged();
    }

    // Finds where the song's silence is and records it in the catalog.
    private async Task FindSilenceAsync()
    {
        if (Selected is not { } song) return;
        // The wait cursor shows until the search finishes.
        var window = TopLevel.GetTopLevel(this);
        if (window is not null) window.Cursor = new Cursor(StandardCursorType.Wait);
        SilenceResult? silence;
        try
        {
            (silence, var problem) = await _engine.DetectSilenceAsync(song.FilePath);
            if (silence is null)
            {
                // The song is marked unreadable only when the file itself shows a problem, not
                // when just the silence couldn't be found, and only once.
                if (SongFile.Problem(song.FilePath) is not null && !song.Unreadable)
                {
                    // The file can't play: mark it unreadable.
                    song.Unreadable = true;
                    RefreshRows(row => ReferenceEquals(row.Song, song));
                    await _catalog.MarkUnreadableAsync(song.FilePath, true);
                }
                // The cursor is restored before the dialog, since the finally runs only after the
                // dialog closes.
                RestoreCursor(window);
                await Dialogs.ShowAsync(this, problem ?? "The silence in this song couldn't be found.",
                    "Find Silence");
                return;
            }
            await _catalog.SaveSilenceAsync(song.Id, silence.LeadingSilenceEnd, silence.TrailingSilenceStart);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            RestoreCursor(window);
            await Dialogs.ShowAsync(this, ex.GetBaseException().Message, "Find Silence");
            return;
        }
        finally
        {
            RestoreCursor(window);
        }
        // Set after the save succeeds, so the row never shows a silence the catalog didn't keep.
        song.LeadingSilenceEndMs = (int)silence.LeadingSilenceEnd.TotalMilliseconds;
        song.TrailingSilenceStartMs = (int)silence.TrailingSilenceStart.TotalMilliseconds;
        RefreshRows(row => ReferenceEquals(row.Song, song));
        _events.RaiseRotationChanged();
    }

    private static void RestoreCursor(TopLevel? window)
    {
        if (window is not null) window.Cursor = null;
    }

    // Shows the song's file in whatever file manager the system uses:
    // Finder on a Mac, Explorer on Windows.
    private async Task ShowFileAsync()
    {
        if (Selected?.FilePath is not { Length: > 0 } path) return;
        var folder = Path.GetDirectoryName(path);
        // The folder is opened in place of the file when only the file is gone.
        if (!File.Exists(path) && (folder is null || !Directory.Exists(folder)))
        {
            await Dialogs.ShowAsync(this, "That song's file isn't there any more, and neither is its folder.", ShowFileText);
            return;
        }
        try
        {
            if (OperatingSystem.IsMacOS())
                Process.Start("open",
                    File.Exists(path) ? ["-R", path] : [folder]).Dispose();
            else if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe",
                    File.Exists(path) ? $"/select,\"{path}\"" : $"\"{folder}\"")?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception) { } // no file manager to reveal it
    }

    private void ResetColumns()
    {
        // Columns are placed in their starting order, so each DisplayIndex set lands where the
        // earlier ones leave room.
        foreach (var (column, width, order) in _columnDefaults.OrderBy(c => c.Order))
        {
            column.Width = width;
            column.DisplayIndex = order;
        }
        _fonts.ResetColumns(_songs);
    }

    // The search may already be showing this song, without a silence yet, so
    // it is recorded on the row as well - re-running the search would lose
    // the user's place - and the row is re-shown so its Silence cell appears.
    private void OnSilenceFound(SilenceFoundEventArgs e)
    {
        // Matched by path ignoring case, the way the audio-only cache keys paths.
        foreach (var row in _found.Where(r => string.Equals(r.Song!.FilePath, e.FilePath, StringComparison.OrdinalIgnoreCase)))
        {
            row.Song!.LeadingSilenceEndMs = (int)e.Silence.LeadingSilenceEnd.TotalMilliseconds;
            row.Song.TrailingSilenceStartMs = (int)e.Silence.TrailingSilenceStart.TotalMilliseconds;
        }
        RefreshRows(row => string.Equals(row.Song!.FilePath, e.FilePath, StringComparison.OrdinalIgnoreCase));
    }

    // Re-shows the rows a change affects - greyed out when the song turns
    // out to be unreadable - keeping the selected row selected.
    private void RefreshRows(Func<SongRow, bool> changed)
    {
        var selected = _songs.SelectedItem as SongRow;
        for (var i = 0; i < _found.Count; i++)
        {
            if (!changed(_found[i])) continue;
            // A new row object, so the grid draws it again and the row-loading handlers run for
            // it.
            var fresh = new SongRow(_found[i].Song!, _found[i].AudioOnly);
            var wasSelected = ReferenceEquals(_found[i], selected);
            _found[i] = fresh;
            // Replacing the item clears its selection, so the new row is selected in its place.
            if (wasSelected) _songs.SelectedItem = fresh;
        }
    }

    // The catalog's answer where it has one; otherwise the file is checked
    // once and the answer remembered.
    private bool IsAudioOnly(CatalogSong song) =>
        song.AudioOnly ?? (_audioOnlyFiles.TryGetValue(song.FilePath, out var known)
            ? known : _audioOnlyFiles[song.FilePath] = CatalogService.IsAudioOnly(song.FilePath));

    // Dragging a song row by the hold of a click - the mouse has to travel a
    // little first, so a plain click still just selects the row. The song
    // being dragged is told to the Filler screen.
    private PointerPressedEventArgs? _pressed;
    private Avalonia.Point _pressedAt;
    private CatalogSong? _pressedSong;
    private bool _dragging;

    private void WatchForSongDrags()
    {
        _songs.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(_songs).Properties.IsLeftButtonPressed) return;
            _pressedSong = (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true)?.DataContext is SongRow row
                ? row.Song : null;
            // Only a press on a song row can start a drag; any other press clears the one before.
            _pressed = _pressedSong is null ? null : e;
            _pressedAt = e.GetPosition(_songs);
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        _songs.AddHandler(InputElement.PointerReleasedEvent, (_, _) => _pressed = null,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        _songs.AddHandler(InputElement.PointerMovedEvent, async (_, e) =>
        {
            if (_dragging || _pressed is null || _pressedSong is null) return;
            var moved = e.GetPosition(_songs) - _pressedAt;
            // The drag starts once the pointer moves 6 pixels on either axis, so a click still
            // just selects.
            if (Math.Abs(moved.X) < DragDistance && Math.Abs(moved.Y) < DragDistance) return;
            _dragging = true;
            // The song is handed over beside the text, and cleared in finally when the drop ends
            // or fails.
            _drag.Song = _pressedSong;
            var drag = new DataTransfer();
            drag.Add(DataTransferItem.CreateText(_pressedSong.SongName));
            try { await DragDrop.DoDragDropAsync(_pressed, drag, DragDropEffects.Copy); }
            finally { _drag.Song = null; _dragging = false; _pressed = null; }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
    }

    // The song's icon, first in the list: a microphone for karaoke, a music
    // note for plain audio, and a warning triangle for a song that can't be
    // read.
    private static DataGridTemplateColumn TypeColumn()
    {
        return new DataGridTemplateColumn
        {
            Header = "",
            Width = Look.Pixels(30),
            CanUserSort = false,
            CanUserResize = false,
            CellTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                var icon = new Avalonia.Controls.Shapes.Path
                {
                    Width = 13, Height = 13,
                    Stretch = Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Avalonia.Data.ReflectionBinding("Icon"));
                icon.Bind(Avalonia.Controls.Shapes.Shape.FillProperty,
                    new Avalonia.Data.ReflectionBinding("Foreground")
                        { RelativeSource = new Avalonia.Data.RelativeSource(
                            Avalonia.Data.RelativeSourceMode.FindAncestor)
                            { AncestorType = typeof(DataGridCell) }});
                var holder = new Border { Background = Brushes.Transparent, Child = icon };
                holder.Bind(ToolTip.TipProperty, new Avalonia.Data.ReflectionBinding("TypeTip"));
                return holder;
            })
        };
    }

    // The intro's length at a glance: a check mark for a song whose silence
    // has been found, empty for one that hasn't. The time itself - and the
    // outro - are in the tooltip, so the column can stay narrow.
    private static DataGridTemplateColumn SilenceColumn()
    {
        return new DataGridTemplateColumn
        {
            Header = "",
            Width = Look.Pixels(30),
            CanUserSort = false,
            CanUserResize = false,
            CellTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                var text = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                text.Bind(TextBlock.TextProperty, new Avalonia.Data.ReflectionBinding("Silence"));
                // A transparent fill so hovering anywhere on the cell, not just
                // over the mark, shows the tooltip.
                var holder = new Border { Background = Brushes.Transparent, Child = text };
                holder.Bind(ToolTip.TipProperty, new Avalonia.Data.ReflectionBinding("SilenceTip"));
                return holder;
            })
        };
    }

    // A song as the panel shows it. AudioOnly is decided once, when the row
    // is made.
    public sealed partial class SongRow
    {
        public SongRow(CatalogSong song, bool audioOnly)
        {
            Song = song;
            AudioOnly = audioOnly;
            // Kept so a later change of the song's Unreadable can be told from what the row shows.
            ShownUnreadable = song.Unreadable;
        }

        public CatalogSong Song { get; }

        public bool AudioOnly { get; }

        // The unreadable state behind the look shown for the row.
        public bool ShownUnreadable { get; }

        public string ArtistName => Song.ArtistName;

        public string SongName => Song.SongName;

        public string DiscName => Song.DiscName ?? "";

        public Avalonia.Media.Geometry? Icon => Song.Unreadable ? Symbol.Warning
            : AudioOnly ? Symbol.Music : Symbol.Microphone;

        public string TypeTip => Song.Unreadable
            ? "Can't be read: the file is missing, empty or damaged"
            : AudioOnly ? "Audio only (MP3, no lyrics)"
            : Path.GetExtension(Song.FilePath).Equals(".zip", StringComparison.OrdinalIgnoreCase) ? "Karaoke (CD+G zip)"
            : CatalogService.IsVideo(Song.FilePath) ? "Karaoke (" + Path.GetExtension(Song.FilePath).TrimStart('.').ToUpperInvariant() + " video)"
            : "Karaoke (MP3 + CD+G)";

        // A check mark where the silence has been found.
        public string Silence => HasSilence ? "✓" : "";

        // The found silence at a glance on hover; null when there is none.
        public string SilenceTip => HasSilence
            ? $"Silence detected: music from {FormatTime(Song.LeadingSilenceEndMs!.Value)} to "
              + $"{FormatTime(Song.TrailingSilenceStartMs!.Value)}"
            : null!;

        private static string FormatTime(int ms)
        {
            var silence = TimeSpan.FromMilliseconds(ms);
            // Total minutes, not the minutes part, so a song past an hour reads 61:05 and not
            // 01:05; 125000 ms shows 02:05.
            return $"{(int)silence.TotalMinutes:00}:{silence.Seconds:00}";
        }
    }
}
