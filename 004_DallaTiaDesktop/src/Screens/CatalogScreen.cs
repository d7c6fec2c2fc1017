using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using DallaTia.Catalog;
using DallaTia.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTia.Desktop.Screens;

// Folders of karaoke songs: each folder's own file-name format, what every folder already has in
// the catalog, adding, removing, rescanning.
public sealed class CatalogScreen : IScreen
{
  public sealed record FolderRow(LibraryFolder Folder, string Path, string Names, string Songs, bool Missing);

  public sealed record ExampleRow(string Artist, string Song, string Disc, string FileName);

  private sealed record FormatChoice(CatalogFileNameFormat Format, string Label)
  {
    public override string ToString() => Label;
  }

  private static readonly FormatChoice[] Formats = CatalogFileNameParser.Formats
      .Select(f => new FormatChoice(f.value, f.description)).ToArray();

  // The folders box shows at most five at a time, so a long list of folders can't push the rest
  // of the screen down; more than five wait behind the scrollbar.
  private const int MaxFolderRowsShown = 5;

  // Forty per cent of the window for the folders, so the examples of how files are named are
  // what's on screen, not folder names too long to be useful.
  private const double FoldersShare = 0.4;

  // How many song files to read for the examples.
  private const int ExampleCount = 12;

  // Fixed row heights, used to size the folders box.
  private const double RowHeight = 24;
  private const double HeaderHeight = 28;

  private readonly CatalogService _catalog;
  private readonly UserSettingsStore _settings;

  private readonly Grid _layout = new()
  {
    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
  };
  private readonly StackPanel _content = new() { Margin = new Thickness(6), Spacing = 6 };
  private readonly DataGrid _foldersGrid;
  private readonly Button _addFolder = new() { Content = "Add Folder..." };
  private readonly Button _removeFolder = new() { Content = "Remove Folder", IsEnabled = false };
  private readonly Button _rescanAll = new() { Content = "Rescan All", IsEnabled = false };
  private readonly Button _cancelScan = new() { Content = "Cancel Scan" };
  private readonly StackPanel _buttons = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
  private readonly StackPanel _formatPanel = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
  private readonly ComboBox _format = new() { ItemsSource = Formats, MinWidth = 240 };
  private readonly TextBlock _exampleLabel = new() { TextWrapping = TextWrapping.Wrap };
  private readonly ProgressBar _scanProgress = new() { Height = 12, MinHeight = 12, IsVisible = false };
  private readonly TextBlock _countLabel = new() { TextWrapping = TextWrapping.Wrap };
  private readonly TextBlock _statusLabel = new() { TextWrapping = TextWrapping.Wrap };
  private readonly DockPanel _examplesPanel = new() { Margin = new Thickness(0, 6, 6, 6), IsVisible = false };
  private readonly DataGrid _examplesGrid;
  private readonly DataGridColumn _exampleDiscColumn;
  private bool _busy;
  private CancellationTokenSource? _scanCancellation;
  private List<string> _examples = new();
  private string? _examplesFolder;
  private bool _filling;
  private double _widestControls;

  public string NavigationText => "Catalog";
  public Control View { get; }

  public CatalogScreen(CatalogService catalog, UserSettingsStore settings)
  {
    _catalog = catalog;
    _settings = settings;

    _foldersGrid = FontScaler.RememberColumns(Look.Table(
        ("Folder", "Path", Look.Share(1)),
        ("File names", "Names", Look.Pixels(200))), "Catalog folders");
    _foldersGrid.Columns.Add(new DataGridTemplateColumn
    {
      Header = "Songs",
      Width = Look.Pixels(80),
      CellTemplate = new FuncDataTemplate<FolderRow>((_, _) => new TextBlock
      {
        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("Songs"),
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(12, 0),
      }),
    });
    _foldersGrid.ColumnHeaderHeight = HeaderHeight;
    _foldersGrid.RowHeight = RowHeight;
    _foldersGrid.LoadingRow += (_, e) =>
    {
      if (e.Row.DataContext is FolderRow row && row.Missing)
      {
        e.Row.Foreground = Brushes.Gray;
        ToolTip.SetTip(e.Row, "Can't be found: its drive may not be plugged in. Its songs stay in the catalog.");
      }
      else
      {
        // Rows are recycled, so a row that once showed a missing folder must lose its grey text
        // and tooltip when it shows one that is present.
        e.Row.ClearValue(TemplatedControl.ForegroundProperty);
        e.Row.ClearValue(ToolTip.TipProperty);
      }
    };

    _examplesGrid = FontScaler.RememberColumns(Look.Table(
        ("Artist", "Artist", Look.Share(1)),
        ("Song", "Song", Look.Share(1)),
        ("Disc", "Disc", DataGridLength.Auto)), "Catalog examples");
    _examplesGrid.CanUserReorderColumns = false;
    _examplesGrid.Focusable = false;
    _exampleDiscColumn = _examplesGrid.Columns[2];
    // Nothing here opens a song to edit it, so a row left looking selected would suggest that does.
    _examplesGrid.SelectionChanged += (_, _) =>
    {
      // Setting SelectedItem to null raises this again, and the null check ends it there.
      if (_examplesGrid.SelectedItem != null) _examplesGrid.SelectedItem = null;
    };
    _examplesGrid.LoadingRow += (_, e) =>
        ToolTip.SetTip(e.Row, (e.Row.DataContext as ExampleRow)?.FileName);

    _buttons.Children.AddRange([_addFolder, _removeFolder, _rescanAll, _cancelScan]);
    ShowCancelScan(false);
    _formatPanel.Children.Add(new TextBlock { Text = "File names in this folder:", VerticalAlignment = VerticalAlignment.Center });
    _formatPanel.Children.Add(_format);
    _formatPanel.IsVisible = false;
    _content.Children.AddRange([
        new TextBlock { Text = "Library folders:" },
        _foldersGrid,
        _buttons,
        _formatPanel,
        _exampleLabel,
        _scanProgress,
        _countLabel,
        _statusLabel,
    ]);

    var folders = new ScrollViewer
    {
      Content = _content,
      HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
      VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
    };

    var exampleTitle = new TextBlock { Text = "Some of this folder's songs, as they're read:", Margin = new Thickness(0, 0, 0, 6) };
    DockPanel.SetDock(exampleTitle, Dock.Top);
    _examplesPanel.Children.Add(exampleTitle);
    _examplesPanel.Children.Add(_examplesGrid);

    Look.Put(_layout, folders, 0, 0, 1);
    Look.Put(_layout, _examplesPanel, 0, 1, 1);
    View = _layout;

    _addFolder.Click += async (_, _) => await AddFolderAsync();
    _removeFolder.Click += async (_, _) => await RemoveFolderAsync();
    _rescanAll.Click += async (_, _) => await RescanAllAsync();
    _cancelScan.Click += (_, _) => CancelScan();
    _foldersGrid.SelectionChanged += async (_, _) => await FolderSelectionChangedAsync();
    _format.SelectionChanged += async (_, _) => await FormatChosenAsync();
    _layout.SizeChanged += (_, _) => FitFoldersColumn();
    // SizeChanged only fires when the layout's own size changes; the buttons' and the format
    // panel's measured widths can change without that, so they're caught here, on each pass.
    _layout.LayoutUpdated += (_, _) => FitFoldersColumn();
    View.AttachedToVisualTree += async (_, _) =>
    {
      // Coming back to the screen shows fresh counts, but not while work is running, since
      // RunBusyAsync shows the folders itself when it ends.
      if (!_busy) await ShowFoldersAsync();
    };
  }

  private List<LibraryFolder> Folders => _settings.Settings.LibraryFolders;

  private LibraryFolder? SelectedFolder => (_foldersGrid.SelectedItem as FolderRow)?.Folder;

  // Takes the widest the buttons or the format panel have ever measured, and 40 per cent of the
  // window's width, whichever's wider, for the folders column; the folders grid gets the height
  // of its rows, from one up to five.
  private void FitFoldersColumn()
  {
    // Only ever grows, so a narrower measurement on a later pass can't make the column shrink and
    // re-measure again, round and round.
    _widestControls = Math.Max(_widestControls,
        Math.Max(_buttons.DesiredSize.Width, _formatPanel.DesiredSize.Width));
    var width = Math.Ceiling(Math.Max(_widestControls, _layout.Bounds.Width * FoldersShare)
        + _content.Margin.Left + _content.Margin.Right + 18);   // plus a margin and the scrollbar's width
    // Set only when it differs by a pixel or more; setting it on every LayoutUpdated would start
    // another layout pass each time.
    if (Math.Abs(_layout.ColumnDefinitions[0].Width.Value - width) >= 1) _layout.ColumnDefinitions[0].Width = new GridLength(width);
    var height = HeaderHeight
        + Math.Clamp(Folders.Count, 1, MaxFolderRowsShown) * RowHeight + 2;   // the grid's one border
    // Compared first for the same reason: setting it runs on every layout pass.
    if (_foldersGrid.Height != height) _foldersGrid.Height = height;
  }

  private static string FormatLabel(CatalogFileNameFormat format)
      => Formats.First(f => f.Format == format).Label;

  // The grid rebuild is held against change events, so setting the selection while rebuilding
  // can't re-enter a rebuild.
  private async Task ShowFoldersAsync(LibraryFolder? select = null)
  {
    select ??= SelectedFolder;

    var folders = Folders.ToList();
    int[]? counts = null;
    int? total = null;
    try
    {
      counts = await _catalog.CountInFoldersAsync(folders.Select(f => f.Path).ToList());
      total = await _catalog.CountAsync("");
    }
    catch (Exception ex)
    {
      counts = null;
      total = null;
      _countLabel.Text = "Couldn't count the catalog: " + ex.Message;
    }

    // The selection set just below raises SelectionChanged, which would otherwise start a second
    // ShowSelectedFolderAsync on top of the one at the end of this method.
    _filling = true;
    try
    {
      var rows = folders.Select((folder, i) => new FolderRow(
          folder,
          folder.Path,
          FormatLabel(folder.Format),
          counts == null ? "?" : counts[i].ToString("N0"),
          !Directory.Exists(folder.Path))).ToList();
      _foldersGrid.ItemsSource = rows;
      var index = select == null ? -1 : folders.IndexOf(select);
      // A selected folder no longer in the list, or none selected, falls back to the first row; an
      // empty list selects nothing.
      _foldersGrid.SelectedItem = rows.Count == 0 ? null : rows[index >= 0 ? index : 0];
    }
    finally { _filling = false; }

    FitFoldersColumn();
    if (total != null && counts != null)
    {
      // Songs counted in the catalog but not under any listed folder, e.g. 1,200 in total against
      // folder counts of 700 and 400 gives 100 left over from folders taken off the list.
      var fromGone = total.Value - counts.Sum();
      _countLabel.Text = (total == 1 ? "1 song in the catalog" : $"{total.Value:N0} songs in the catalog")
          + (fromGone > 0 ? $" ({fromGone:N0} from folders no longer in the list - Rescan All takes them out)" : "");
    }
    await ShowSelectedFolderAsync();
  }

  private async Task ShowSelectedFolderAsync()
  {
    var folder = SelectedFolder;
    _formatPanel.IsVisible = folder != null;
    UpdateButtons();
    if (folder == null)
    {
      _examples = new List<string>();
      _examplesFolder = null;
      _examplesPanel.IsVisible = false;
      _exampleLabel.IsVisible = true;
      _exampleLabel.Text = Folders.Count == 0
          ? "Click Add Folder and choose the folder your karaoke songs are in. You can add more than one."
          : "";
      return;
    }

    // Setting the combo box to the folder's format must not count as the user choosing a format,
    // which would start a rescan.
    _filling = true;
    try { _format.SelectedItem = Formats.First(f => f.Format == folder.Format); }
    finally { _filling = false; }

    // The example files are read once per folder; a read failing just shows none rather than an
    // error.
    if (!string.Equals(_examplesFolder, folder.Path, StringComparison.OrdinalIgnoreCase))
    {
      List<string> examples;
      try { examples = await _catalog.SampleFilesAsync(folder.Path, ExampleCount); }
      catch (Exception) { examples = new List<string>(); }
      // The read is awaited, so the user may have picked another folder meanwhile; keeping these
      // examples then would put one folder's files under another's format.
      if (SelectedFolder != folder) return;   // something was picked while the files were being read
      _examples = examples;
      _examplesFolder = folder.Path;
    }
    ShowExamples(folder.Format);
  }

  private void ShowExamples(CatalogFileNameFormat format)
  {
    if (_examples.Count == 0)
    {
      _examplesPanel.IsVisible = false;
      _exampleLabel.IsVisible = true;
      _exampleLabel.Text = "No songs from this folder in the catalog yet.";
      return;
    }
    var rows = _examples.Select(file =>
    {
      var names = CatalogFileNameParser.Parse(file, format);
      return new ExampleRow(
          names.ArtistName != "" ? names.ArtistName : format == CatalogFileNameFormat.WholeName ? "" : "(none found)",
          names.SongName,
          names.DiscName ?? "",
          Path.GetFileName(file));
    }).ToList();
    _examplesGrid.ItemsSource = rows;
    // The Disc column is shown only when at least one example has a disc name.
    _exampleDiscColumn.IsVisible = rows.Any(r => r.Disc != "");
    _examplesGrid.SelectedItem = null;
    _exampleLabel.IsVisible = false;
    _examplesPanel.IsVisible = true;
  }

  private void UpdateButtons()
  {
    _addFolder.IsEnabled = !_busy;
    _removeFolder.IsEnabled = !_busy && SelectedFolder != null;
    _rescanAll.IsEnabled = !_busy && Folders.Count > 0;
    _format.IsEnabled = !_busy;
  }

  // Cancel stays on screen all the time, so Add Folder, Remove Folder and Rescan All never move;
  // only whether it can be seen and clicked changes.
  private void ShowCancelScan(bool show)
  {
    _cancelScan.Opacity = show ? 1 : 0;
    _cancelScan.IsHitTestVisible = show;
    _cancelScan.IsEnabled = show;
  }

  private void SaveSettings()
  {
    try
    {
      _settings.Save();
    }
    // A save failure must not turn a completed scan into an error.
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
    }
  }

  private async Task RunBusyAsync(Func<Task> work, LibraryFolder? select = null)
  {
    // Only one piece of work runs at a time; a click that gets through while one is running is
    // ignored, not queued.
    if (_busy) return;
    _busy = true;
    // A fresh source for each piece of work; ScanAsync reads it, and it is disposed and cleared in
    // finally so a later Cancel click can't reach a disposed source.
    _scanCancellation = new CancellationTokenSource();
    UpdateButtons();
    try
    {
      await work();
    }
    finally
    {
      _scanProgress.IsVisible = false;
      _scanCancellation.Dispose();
      _scanCancellation = null;
      _busy = false;
      // The work may have changed the catalog, so the examples are read again.
      _examplesFolder = null;
      // Runs after _busy is cleared, so the attach handler and the selection handler can act
      // again. The examples folder is forgotten first, which makes the selected folder's files be
      // read anew.
      await ShowFoldersAsync(select);
    }
  }

  // The scan runs with Cancel available; a cancelled or failed scan gives no result.
  private async Task<CatalogService.ScanResult?> ScanAsync(LibraryFolder folder, string? label = null)
  {
    var progress = new Progress<CatalogService.ScanProgress>(p => ShowScanProgress(p, label));
    ShowScanProgress(new CatalogService.ScanProgress(CatalogService.ScanStage.Finding, 0, 0), label);
    ShowCancelScan(true);
    try
    {
      // Outside RunBusyAsync there is no source, and the scan runs with a token that never
      // cancels.
      return await _catalog.ScanAsync(folder.Path, folder.Format, progress, _scanCancellation?.Token ?? default);
    }
    catch (OperationCanceledException)
    {
      _statusLabel.Text = "Scan cancelled: " + folder.Path + " is as it was before the scan";
      return null;
    }
    catch (Exception ex)
    {
      _statusLabel.Text = "Scanning " + folder.Path + " failed";
      await Dialogs.ShowAsync(View, ex.Message, "Scan Error");
      return null;
    }
    finally
    {
      ShowCancelScan(false);
    }
  }

  private void CancelScan()
  {
    _scanCancellation?.Cancel();
    // Only this click is disabled; the scan stops when the service notices the token, and
    // ScanAsync then hides the button.
    _cancelScan.IsEnabled = false;
    _statusLabel.Text = "Cancelling the scan...";
  }

  private static string DescribeScan(CatalogService.ScanResult result)
      => $"{result.Added:N0} added, {result.Updated:N0} updated, {result.Removed:N0} removed";

  private void ShowScanProgress(CatalogService.ScanProgress progress, string? label)
  {
    // Progress reports are posted to the UI thread and can arrive after the scan has finished or
    // after Cancel was clicked, so late ones are dropped instead of bringing the bar back or
    // overwriting "Cancelling the scan...".
    if (!_busy || (_scanCancellation?.IsCancellationRequested ?? false)) return;
    var (stage, done, total) = progress;
    var working = stage switch
    {
      CatalogService.ScanStage.Finding => done == 0 ? "Looking for songs..." : $"Looking for songs... {done:N0} found",
      CatalogService.ScanStage.Checking => $"Checking songs already in the catalog... {done:N0} of {total:N0}",
      CatalogService.ScanStage.Updating => $"Saving changed song names... {done:N0} of {total:N0}",
      CatalogService.ScanStage.Removing => total == 1
          ? "Removing 1 song whose file is gone..."
          : $"Removing {total:N0} songs whose files are gone...",
      CatalogService.ScanStage.Adding => $"Adding songs... {done:N0} of {total:N0}",
      _ => "Updating the search index...",
    };
    _statusLabel.Text = label == null ? working : label + ": " + working;
    var inFiles = stage is CatalogService.ScanStage.Checking or CatalogService.ScanStage.Updating
        or CatalogService.ScanStage.Adding;
    // Only stages with a known file count and a total above zero show a filling bar; the others
    // show one that keeps moving.
    var determinate = inFiles && total > 0;
    _scanProgress.IsIndeterminate = !determinate;
    if (determinate)
    {
      _scanProgress.Minimum = 0;
      _scanProgress.Maximum = total;
      // Clamped so a report with more done than total can't go past the bar's maximum.
      _scanProgress.Value = Math.Min(done, total);
    }
    _scanProgress.IsVisible = true;
  }

  private async Task AddFolderAsync()
  {
    if (_busy || TopLevel.GetTopLevel(View) is not { } top) return;
    var current = SelectedFolder?.Path ?? Folders.LastOrDefault()?.Path;
    var picked = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
    {
      Title = "Choose a folder of karaoke songs",
      SuggestedStartLocation = current != null && Directory.Exists(current)
          ? await top.StorageProvider.TryGetFolderFromPathAsync(current) : null,
    });
    if (picked is not { Count: 1 } || picked[0].TryGetLocalPath() is not { } chosen) return;
    var path = Path.GetFullPath(chosen);
    var folder = new LibraryFolder { Path = path, Format = _settings.Settings.CatalogFileNameFormat };
    // A folder that's already in the list, or inside one that is, or that holds one that is,
    // would put the same songs in the catalog twice.
    string? conflict = null;
    // Finds a listed folder that holds the chosen path, or is that path itself; the two trimmed
    // paths are then compared to tell those cases apart.
    var parent = Folders.FirstOrDefault(f => f.Contains(path));
    if (parent != null)
      conflict = string.Equals(parent.Path.TrimEnd(Path.DirectorySeparatorChar), path.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
          ? path + " is already in the catalog."
          : path + " is already in the catalog, as part of " + parent.Path + ".";
    else
    {
      // Only checked when no listed folder holds the new one, so a chosen folder never gets both
      // messages.
      var inside = Folders.FirstOrDefault(f => folder.Contains(f.Path));
      if (inside != null)
        conflict = inside.Path + " is inside " + path + ", and is already in the catalog.\n\n"
            + "To use " + path + " instead, remove " + inside.Path + " first.";
    }
    if (conflict != null)
    {
      await Dialogs.ShowAsync(View, conflict, "Add Folder");
      return;
    }
    // Scanned before it's kept; a cancelled or failed scan keeps nothing.
    await RunBusyAsync(async () =>
    {
      // The folder is only added to the list and saved after its scan returns a result.
      var scanned = await ScanAsync(folder);
      if (scanned == null) return;
      Folders.Add(folder);
      SaveSettings();
      _statusLabel.Text = $"Added {path}: {scanned.Found:N0} songs found. " +
          "Check the examples on the right; if the artists and titles are the wrong way round, " +
          "choose how this folder's files are named.";
    }, folder);
  }

  // Takes its folder's songs out of the catalog and the folder off the list; nothing on disk is
  // changed.
  private async Task RemoveFolderAsync()
  {
    if (_busy || _foldersGrid.SelectedItem is not FolderRow row) return;
    var folder = row.Folder;
    // Counts that couldn't be read show as "?" in the grid, and the message then reads "its songs"
    // rather than a number.
    var count = row.Songs == "?" ? "" : row.Songs + " ";
    var message = "Take " + folder.Path + " and its " + count + "songs out of the catalog?\n\n"
        + "The song files aren't touched, and songs already on singers' lists or in their history stay there. "
        + "Add the folder again to bring its songs back.";
    if (!await Dialogs.AskAsync(View, message, "Remove Folder", true)) return;
    await RunBusyAsync(async () =>
    {
      _statusLabel.Text = "Removing " + folder.Path + "...";
      try
      {
        var gone = await _catalog.RemoveFolderAsync(folder.Path);
        // Reached only if the catalog removal succeeded; a failure leaves the folder on the list
        // and in settings, so the two stay in step.
        Folders.Remove(folder);
        SaveSettings();
        _statusLabel.Text = gone == 1
            ? "Removed " + folder.Path + " and its song"
            : $"Removed {folder.Path} and its {gone:N0} songs";
      }
      catch (Exception ex)
      {
        _statusLabel.Text = "Removing " + folder.Path + " failed";
        await Dialogs.ShowAsync(View, ex.Message, "Remove Folder");
      }
    });
  }

  // Scans every folder, then takes out songs from folders no longer in the list. One whose folder
  // can't be found on its drive is left as it is (its songs stay in the catalog); the first scan
  // that doesn't finish stops the rest.
  private async Task RescanAllAsync()
  {
    await RunBusyAsync(async () =>
    {
      var folders = Folders.ToList();
      var results = new List<CatalogService.ScanResult>();
      var missing = new List<string>();
      for (var i = 0; i < folders.Count; i++)
      {
        if (!Directory.Exists(folders[i].Path)) { missing.Add(folders[i].Path); continue; }
        var label = folders.Count == 1 ? null : $"{folders[i].Path} ({i + 1} of {folders.Count})";
        var result = await ScanAsync(folders[i], label);
        // A cancelled or failed scan stops the rest, and also skips taking out songs from unlisted
        // folders, so a partial rescan never removes songs.
        if (result == null) return;
        results.Add(result);
      }
      int outside;
      // Given every listed folder, missing ones included, so the songs of a folder whose drive is
      // unplugged stay in the catalog.
      try { outside = await _catalog.RemoveOutsideAsync(folders.Select(f => f.Path).ToList()); }
      catch (Exception ex)
      {
        _statusLabel.Text = "Taking out songs from other folders failed";
        await Dialogs.ShowAsync(View, ex.Message, "Rescan All");
        return;
      }

      var total = new CatalogService.ScanResult(
          results.Sum(r => r.Found), results.Sum(r => r.Added), results.Sum(r => r.Updated),
          results.Sum(r => r.Removed) + outside);
      _statusLabel.Text = "Rescan complete: " + DescribeScan(total)
          + (missing.Count == 0 ? "" : ". Not found, so left as they were: " + string.Join(", ", missing));
    });
  }

  private async Task FolderSelectionChangedAsync()
  {
    // The selection is moved while the grid is rebuilt, re-entering this; while busy, the
    // examples wait until the work is done (RunBusyAsync showing the folders again).
    if (_filling) return;
    if (!_busy) await ShowSelectedFolderAsync();
    else UpdateButtons();
  }

  private async Task FormatChosenAsync()
  {
    if (_filling || _busy) return;
    if (_format.SelectedItem is not FormatChoice choice) return;
    var format = choice.Format;
    var folder = SelectedFolder;
    if (folder == null || format == folder.Format) return;
    var previous = folder.Format;
    // Saved now; the folder's songs already in the catalog are read again below, and the
    // format is put back if that scan doesn't finish.
    folder.Format = format;
    // Also becomes the format new folders start with when they are added.
    _settings.Settings.CatalogFileNameFormat = format;
    SaveSettings();
    ShowExamples(format);
    if (!Directory.Exists(folder.Path))
    {
      // Its drive isn't there; its songs are read the new way when it is, and Rescan All catches up.
      _statusLabel.Text = folder.Path + " can't be found; its songs will be read the new way when it's back and you Rescan All";
      await ShowFoldersAsync(folder);
      return;
    }
    await RunBusyAsync(async () =>
    {
      var scanned = await ScanAsync(folder);
      if (scanned != null)
        _statusLabel.Text = $"Read {folder.Path} again as {FormatLabel(format)}: {scanned.Updated:N0} songs renamed";
      else
      {
        // The scan was cancelled or failed, so the folder goes back to its old format and the
        // catalog keeps matching how its names were read. The default format for new folders, set
        // above, is not put back.
        folder.Format = previous;
        SaveSettings();
      }
    }, folder);
  }
}
