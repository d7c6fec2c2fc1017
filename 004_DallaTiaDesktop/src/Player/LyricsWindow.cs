/*
 * Shows the lyrics view in a borderless, resizable window that remembers where it was left. That
 * place, its size, and the open, full-screen, always-on-top and aspect choices live in a Place
 * object read from a JSON file when the window is built. Most toggles save it at once, while moves
 * and resizes only update it in memory through NoteWhereItIs. The ticker text is rebuilt whenever
 * the settings, the up-next list or the request session raise a change. Start acts at most once;
 * after it, Open, CloseScreen and Toggle show and hide the window without closing it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using DallaTia.Desktop.Engine;
using DallaTia.Requests;
using DallaTia.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.IO;

namespace DallaTia.Desktop.Player;

/// <summary>The lyrics screen: a borderless window with the lyrics, a ticker and the requests QR code.</summary>
/// <remarks>
/// On macOS full screen is done by filling the display with the window instead of
/// asking for the FullScreen state.
/// </remarks>
public sealed class LyricsWindow : Window
{
  /// <summary>
  /// Pixel coordinate Start moves the window to, so it can be shown and hidden once without
  /// appearing on a display.
  /// </summary>
  const int OffScreen = -32000;

  readonly LyricsView _view;

  readonly MenuItem _fullScreen = new() {Header = "Full Screen", ToggleType = MenuItemToggleType.CheckBox};
  readonly MenuItem _onTop = new() {Header = "Always on Top", ToggleType = MenuItemToggleType.CheckBox};
  readonly MenuItem _keepShape = new() {Header = "Keep Aspect Ratio", ToggleType = MenuItemToggleType.CheckBox};
  readonly MenuItem _qrCode = new() {Header = "Show Requests QR Code", ToggleType = MenuItemToggleType.CheckBox};
  readonly MenuItem _ticker = new() {Header = "Show Ticker", ToggleType = MenuItemToggleType.CheckBox};
  readonly MenuItem _close = new() {Header = "Close Lyrics Screen"};
  /// <summary>
  /// Loaded in the field initializer, before the constructor body, which reads KeepsShape and
  /// AlwaysOnTop from it.
  /// </summary>
  readonly Place _place = Place.Load();
  readonly UserSettingsStore _settings;
  readonly IRequestService _requests;
  readonly AppEvents _events;
  readonly RequestQrCode _requestQrCode;
  readonly LyricsTicker _tickerLine = new() {IsVisible = false};
  /// <summary>
  /// Set by the first Start, so later calls do nothing.
  /// </summary>
  bool _started;

  /// <summary>
  /// Follows Open and CloseScreen through SetOpen, not the window's visibility.
  /// </summary>
  public bool IsOpen { get; private set; }
  public event EventHandler? OpenChanged;
  public bool AlwaysOnTop => Topmost;
  public event EventHandler? AlwaysOnTopChanged;

  public LyricsWindow(LyricsPicture picture, IDesktopEngine engine, UserSettingsStore settings,
    IRequestService requests, AppEvents events)
  {
    _settings = settings;
    _requests = requests;
    _events = events;
    Title = "DallaTia Lyrics";
    WindowDecorations = WindowDecorations.None;
    WindowStartupLocation = WindowStartupLocation.Manual;
    ShowInTaskbar = false;
    ShowActivated = false;
    MinWidth = 160;
    MinHeight = 120;
    Background = Brushes.Black;
    // Lets OnPointerPressed focus the window, so F11 and Escape reach OnKeyDown.
    Focusable = true;

    _view = new LyricsView(picture, engine, settings, fadeOnIdle: true) {KeepsShape = _place.KeepsShape};
    _requestQrCode = new RequestQrCode(requests, settings, picture);
    // The ticker is docked to the bottom and added before the view, so the view fills what is
    // left. The QR code sits in the same Panel on top of both.
    DockPanel.SetDock(_tickerLine, Dock.Bottom);
    var frame = new Panel();
    frame.Children.Add(new DockPanel {Children = {_tickerLine, _view}});
    frame.Children.Add(_requestQrCode);
    // The ticker band is a share of the frame height, so it is recomputed on every size change.
    frame.SizeChanged += (_, _) => PlaceTicker();
    Content = frame;
    Topmost = _place.AlwaysOnTop;
    // The video gets the same aspect choice as the view, here and on each toggle below.
    engine.SetVideoKeepsShape(_place.KeepsShape);

    _fullScreen.Click += (_, _) => SetFullScreen(!IsFullScreen);
    _onTop.Click += (_, _) => SetAlwaysOnTop(!Topmost);
    _keepShape.Click += (_, _) =>
    {
      _place.KeepsShape = !_place.KeepsShape;
      _view.KeepsShape = _place.KeepsShape;
      engine.SetVideoKeepsShape(_place.KeepsShape);
      _place.Save();
    };
    _qrCode.Click += (_, _) =>
    {
      settings.Settings.LyricsScreenShowsQrCode = !settings.Settings.LyricsScreenShowsQrCode;
      // A failed save is ignored; the toggled flag stays in memory for this run.
      try {settings.Save();} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {}
    };
    _ticker.Click += (_, _) =>
    {
      settings.Settings.LyricsScreenShowsTicker = !settings.Settings.LyricsScreenShowsTicker;
      try
      {
        settings.Save();
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        // A failed save still rebuilds the ticker from the toggled flag.
        ShowTicker();
      }
    };
    _close.Click += (_, _) => CloseScreen();
    ContextMenu = new ContextMenu
    {
      ItemsSource = new object[] {_fullScreen, _onTop, _keepShape, _qrCode, _ticker, new Separator(), _close},
    };
    // The check marks are not bound, so each opening copies them from the current state. The QR
    // item is hidden while requests are hidden.
    ContextMenu.Opening += (_, _) =>
    {
      _fullScreen.IsChecked = IsFullScreen;
      _onTop.IsChecked = Topmost;
      _keepShape.IsChecked = _place.KeepsShape;
      _qrCode.IsVisible = !settings.Settings.RequestsHidden;
      _qrCode.IsChecked = settings.Settings.LyricsScreenShowsQrCode;
      _ticker.IsChecked = settings.Settings.LyricsScreenShowsTicker;
    };

    // ShowTicker touches controls, so every change is posted to the UI thread.
    events.UpNextChanged += (_, _) => Dispatcher.UIThread.Post(ShowTicker);
    settings.Changed += (_, _) => Dispatcher.UIThread.Post(ShowTicker);
    requests.SessionChanged += (_, _) => Dispatcher.UIThread.Post(ShowTicker);
    ShowTicker();

    PointerPressed += OnPointerPressed;
    PointerMoved += OnPointerMoved;
    PointerReleased += (_, e) => StopResizing(e.Pointer);
    // A lost capture ends a hand resize without noting the place.
    PointerCaptureLost += (_, _) => _resizing = null;
    // Moves and resizes record the place in memory only; NoteWhereItIs ignores them while hidden,
    // full screen or filling.
    PositionChanged += (_, _) => NoteWhereItIs();
    Resized += (_, _) => NoteWhereItIs();
    KeyDown += OnKeyDown;
  }

  void ShowTicker()
  {
    // Joins up to three parts with bullets. With up next A and B, the first part reads "Up next:
    // A, then B". With no parts, the ticker is hidden.
    var settings = _settings.Settings;
    var lines = new List<string>();
    if (settings.LyricsScreenShowsTicker)
    {
      if (settings.LyricsScreenTickerShowsUpNext && _events.UpNext.Count > 0) lines.Add($"Up next: {string.Join(", then ", _events.UpNext)}");
      var message = settings.LyricsScreenTickerMessage?.Trim();
      if (!string.IsNullOrEmpty(message)) lines.Add(message);
      if (settings.LyricsScreenTickerShowsRequestsCode && !settings.RequestsHidden)
      {
        var session = _requests.Session;
        // The scheme is left out, and with Port rather than StrongPort, so is a default port.
        if (session is not null) lines.Add($"Request your songs at {_requests.JoinUrl.GetComponents(UriComponents.Host | UriComponents.Port | UriComponents.Path, UriFormat.Unescaped)} with the code {session.SingerCode}");
      }
    }

    _tickerLine.Text = string.Join("      •      ", lines);
    _tickerLine.IsVisible = lines.Count > 0;
    PlaceTicker();
  }

  /// Hidden, the ticker takes no room. Shown, it takes a fourteenth of the height,
  /// at least 24.
  void PlaceTicker()
  {
    // A frame 700 high gives a band of 50, and one 280 high gives 20, raised to 24. The QR code
    // gets the band too, 0 when the ticker is hidden.
    var band = _tickerLine.IsVisible && Content is Control content ? Math.Max(24, Math.Round(content.Bounds.Height / 14)) : 0d;
    if (_tickerLine.IsVisible) _tickerLine.Height = band;
    _requestQrCode.BottomBand = band;
  }

  public void SetAlwaysOnTop(bool onTop)
  {
    // Saved and announced at once, for callers outside the context menu.
    Topmost = onTop;
    _place.AlwaysOnTop = onTop;
    _place.Save();
    AlwaysOnTopChanged?.Invoke(this, EventArgs.Empty);
  }

  /// Opens the window where it was left, or shows and hides it off the desktop once
  /// when it was left closed.
  public void Start()
  {
    if (_started) return;
    _started = true;
    if (_place.Open)
      Open();
    else
    {
      // Left closed last time: the window is shown and hidden once far off the desktop instead of
      // opening.
      Position = new PixelPoint(OffScreen, OffScreen);
      Show();
      Hide();
    }
  }

  public void Open()
  {
    // Placed before Show, so it appears where it was left. Full screen is restored after Show,
    // when the macOS path can find the window's screen.
    PutInPlace();
    Show();
    if (_place.FullScreen) SetFullScreen(true);
    SetOpen(true);
  }

  /// The window is only hidden, never closed.
  public void CloseScreen()
  {
    // _place.FullScreen is kept, so the next Open goes full screen again. A filled window gets its
    // size back from PutInPlace on that Open.
    WindowState = WindowState.Normal;
    _filling = false;
    Hide();
    SetOpen(false);
  }

  public void Toggle()
  {
    if (IsOpen) CloseScreen();
    else Open();
  }

  /// Onto the main display, small and away from its corner.
  public void BringToMainDisplay()
  {
    WindowState = WindowState.Normal;
    _filling = false;
    // Cleared so the Open below does not fill the display again.
    _place.FullScreen = false;
    if (Screens.Primary is {} screen)
    {
      // X and Y are in pixels, Width and Height in logical units. A 1280 by 800 working area at
      // scale 2 gives 640 − 160 = 480 wide and 400 − 160 = 240 high.
      _place.X = screen.WorkingArea.X + 80;
      _place.Y = screen.WorkingArea.Y + 80;
      // 640 by 360 at most and counted in logical pixels, so a small display
      // keeps a little margin rather than the window filling it entirely.
      _place.Width = Math.Min(ResetWidth, screen.WorkingArea.Width / screen.Scaling - 160);
      _place.Height = Math.Min(ResetHeight, screen.WorkingArea.Height / screen.Scaling - 160);
      // Marks the place as chosen, so PutInPlace keeps it.
      _place.Placed = true;
    }
    Open();
    // ShowActivated is false, so the window is activated explicitly here.
    Activate();
  }

  protected override void OnClosing(WindowClosingEventArgs e)
  {
    // The close box only hides the window.
    if (e is {CloseReason: WindowCloseReason.WindowClosing, IsProgrammatic: false})
    {
      e.Cancel = true;
      CloseScreen();
      return;
    }
    _place.Save();
    base.OnClosing(e);
  }

  void SetOpen(bool open)
  {
    IsOpen = open;
    _place.Open = open;
    _place.Save();
    OpenChanged?.Invoke(this, EventArgs.Empty);
  }

  /// <summary>
  /// Covers both the real FullScreen state and the macOS filling.
  /// </summary>
  bool IsFullScreen => _filling || WindowState == WindowState.FullScreen;

  /// <summary>
  /// True only while the macOS path has made the window fill a display.
  /// </summary>
  bool _filling;

  void SetFullScreen(bool fullScreen)
  {
    if (OperatingSystem.IsMacOS())
    {
      // The window is made to fill the display instead of asking for FullScreen.
      if (fullScreen && !_filling)
      {
        // Records the normal place first, since NoteWhereItIs ignores changes once _filling is
        // set.
        NoteWhereItIs();
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is not null)
        {
          _filling = true;
          // The position is in pixels and the size in logical units. A 2880 by 1800 display at
          // scale 2 gives a 1440 by 900 window.
          Position = screen.Bounds.Position;
          Width = screen.Bounds.Width / screen.Scaling;
          Height = screen.Bounds.Height / screen.Scaling;
        }
      }
      else if (!fullScreen && _filling)
      {
        // The saved size and position are put back, the position last; cleared only then, so the
        // Resized and PositionChanged they raise are not saved as the normal place.
        Width = _place.Width;
        Height = _place.Height;
        Position = new PixelPoint(_place.X, _place.Y);
        _filling = false;
      }
    }
    else
      WindowState = fullScreen ? WindowState.FullScreen : WindowState.Normal;
    // Stored and saved on every path, so Open can restore full screen later.
    _place.FullScreen = fullScreen;
    _place.Save();
  }

  /// Where it was left, unless that place is on no screen any more.
  void PutInPlace()
  {
    // The test point is 40 pixels in from the saved corner, so a window only slightly off an edge
    // still counts as on screen.
    var corner = new PixelPoint(_place.X + 40, _place.Y + 40);
    if (!_place.Placed || !Screens.All.Any(screen => screen.WorkingArea.Contains(corner)))
    {
      // A secondary screen if there is one.
      var target = Screens.All.FirstOrDefault(screen => !screen.IsPrimary) ?? Screens.Primary;
      if (target is not null)
      {
        // On a secondary screen it goes to the very corner; on the primary it goes 80 pixels in.
        // With no screens, the saved X and Y stay.
        var at = target.IsPrimary ? 80 : 0;
        _place.X = target.WorkingArea.X + at;
        _place.Y = target.WorkingArea.Y + at;
      }
      _place.Placed = true;
    }
    // The size is kept as saved either way; only the position is moved.
    Width = _place.Width;
    Height = _place.Height;
    Position = new PixelPoint(_place.X, _place.Y);
  }

  void NoteWhereItIs()
  {
    // Records only a visible, open, normal window, so full-screen or filled bounds never replace
    // the normal place. Nothing is saved here.
    if (!IsOpen || !IsVisible || WindowState != WindowState.Normal || _filling) return;
    _place.X = Position.X;
    _place.Y = Position.Y;
    _place.Width = ClientSize.Width;
    _place.Height = ClientSize.Height;
  }

  void OnPointerPressed(object? sender, PointerPressedEventArgs e)
  {
    // Focus lets later key presses reach OnKeyDown.
    Focus();
    var point = e.GetCurrentPoint(this);
    var properties = point.Properties;
    // A right click, or a control-click on macOS, opens the menu.
    if (properties.IsRightButtonPressed || properties.IsLeftButtonPressed && OperatingSystem.IsMacOS() && e.KeyModifiers.HasFlag(KeyModifiers.Control))
    {
      ContextMenu?.Open(this);
      e.Handled = true;
      return;
    }
    if (!properties.IsLeftButtonPressed) return;
    // A double click toggles full screen. A single click does nothing while full screen, resizes
    // near an edge and otherwise moves the window.
    if (e.ClickCount >= 2) SetFullScreen(!IsFullScreen);
    else if (IsFullScreen) {}
    else if (EdgeAt(e.GetPosition(this)) is {} edge)
      if (OperatingSystem.IsMacOS()) StartResizing(edge, e);
      else BeginResizeDrag(edge, e);
    else BeginMoveDrag(e);
  }

  void StartResizing(WindowEdge edge, PointerPressedEventArgs e)
  {
    // Keeps the edge, the start point in screen pixels, and the position and client size at the
    // start. Capture keeps moves coming when the pointer leaves the window.
    _resizing = (edge, this.PointToScreen(e.GetPosition(this)), Position, ClientSize);
    e.Pointer.Capture(this);
    e.Handled = true;
  }

  void OnPointerMoved(object? sender, PointerEventArgs e)
  {
    // With no hand resize under way, moving only updates the cursor.
    if (_resizing is not {} resizing)
    {
      Cursor = CursorFor(e.GetPosition(this));
      return;
    }
    var (edge, start, position, size) = resizing;
    var point = this.PointToScreen(e.GetPosition(this));
    var scale = RenderScaling;
    // Screen pixels are divided by the scaling, so dx and dy are in logical units.
    var dx = (point.X - start.X) / scale;
    var dy = (point.Y - start.Y) / scale;
    bool west = edge is WindowEdge.West or WindowEdge.NorthWest or WindowEdge.SouthWest;
    bool east = edge is WindowEdge.East or WindowEdge.NorthEast or WindowEdge.SouthEast;
    bool north = edge is WindowEdge.North or WindowEdge.NorthEast or WindowEdge.NorthWest;
    bool south = edge is WindowEdge.South or WindowEdge.SouthEast or WindowEdge.SouthWest;
    // With width 400 and dx 50, the east edge gives 450. The west edge gives 350, and never less
    // than MinWidth.
    double width = Math.Max(MinWidth, size.Width + (east ? dx : west ? -dx : 0));
    double height = Math.Max(MinHeight, size.Height + (south ? dy : north ? -dy : 0));
    // The opposite edge stays put.
    int originX = !west ? position.X : position.X + (int)Math.Round((size.Width - width) * scale);
    int originY = !north ? position.Y : position.Y + (int)Math.Round((size.Height - height) * scale);
    Width = width;
    Height = height;
    // Moving the right or bottom edge leaves the position unchanged.
    if (west || north) Position = new PixelPoint(originX, originY);
    e.Handled = true;
  }

  private Cursor CursorFor(Point at) => EdgeAt(at) is {} edge ? new Cursor(edge switch {
    WindowEdge.East or WindowEdge.West => StandardCursorType.SizeWestEast,
    WindowEdge.North or WindowEdge.South => StandardCursorType.SizeNorthSouth,
    WindowEdge.NorthWest => StandardCursorType.TopLeftCorner,
    WindowEdge.NorthEast => StandardCursorType.TopRightCorner,
    WindowEdge.SouthWest => StandardCursorType.BottomLeftCorner,
    WindowEdge.SouthEast => StandardCursorType.BottomRightCorner,
    _ => StandardCursorType.Arrow
  }) : new Cursor(StandardCursorType.Arrow);

  /// The edge or corner under the point, when the window is not full screen.
  WindowEdge? EdgeAt(Point at)
  {
    if (IsFullScreen) return null;
    // Bands are ResizeEdge logical units wide, and two bands together make a corner. In a 400-wide
    // window, x = 395 is east.
    bool west = at.X < ResizeEdge, east = at.X >= Bounds.Width - ResizeEdge;
    bool north = at.Y < ResizeEdge, south = at.Y >= Bounds.Height - ResizeEdge;
    return west
      ? (north ? WindowEdge.NorthWest : south ? WindowEdge.SouthWest : WindowEdge.West)
      : east
        ? (north ? WindowEdge.NorthEast : south ? WindowEdge.SouthEast : WindowEdge.East)
        : north ? WindowEdge.North : south ? WindowEdge.South : (WindowEdge?)null;
  }

  const double ResizeEdge = 8;
  const double ResetWidth = 640, ResetHeight = 360;
  (WindowEdge Edge, PixelPoint Start, PixelPoint Position, Size Size)? _resizing;

  /// F11 toggles full screen; Escape leaves it.
  void OnKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.Key == Key.F11)
      SetFullScreen(!IsFullScreen);
    else if (e.Key == Key.Escape && IsFullScreen)
      SetFullScreen(false);
  }

  void StopResizing(IPointer pointer)
  {
    // Ignores releases that did not end a hand resize, then records the new place.
    if (_resizing is null) return;
    _resizing = null;
    pointer.Capture(null);
    NoteWhereItIs();
  }

  /// Where the lyrics screen was left, kept as JSON.
  sealed class Place
  {
    /// <summary>
    /// False until a place has been chosen, so PutInPlace picks one on first use.
    /// </summary>
    public bool Placed {get; set;}
    public bool FullScreen {get; set;}
    public bool AlwaysOnTop {get; set;}
    public bool KeepsShape {get; set;}
    /// <summary>
    /// True by default, so the first Start opens the window.
    /// </summary>
    public bool Open {get; set;} = true;
    public double Width {get; set;} = 640;
    public double Height {get; set;} = 480;
    /// <summary>
    /// X and Y are in screen pixels; Width and Height are in logical units.
    /// </summary>
    public int X {get; set;}
    public int Y {get; set;}

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "DallaTia", "desktop-lyrics-screen.json");

    public static Place Load()
    {
      // A missing, unreadable or malformed file, or a JSON null, gives the defaults.
      try {return JsonSerializer.Deserialize<Place>(File.ReadAllText(FilePath)) ?? new Place();}
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) {return new Place();}
    }

    public void Save()
    {
      try
      {
        // Creates the folder first. Failures are ignored and the values stay in memory.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {}
    }
  }
}
