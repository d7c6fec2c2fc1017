/*
 * Builds the Quick Actions screen: ticker options and an editable ticker message that write into
 * the user settings store, plus a grid of twelve sound-effect buttons backed by the sound effects
 * player. Edits go through Save, which changes the store's Settings object in place and then saves
 * it. The store's Changed event is queued onto the UI thread and redraws both halves from the
 * settings and the player. While ShowSettings pushes values into the controls, the _showing flag
 * makes Save return early, so those updates are not written back. Tapping an effect chooses a
 * file, stops it, plays it through the player, or hands a karaoke zip to the main playback through
 * AppEvents.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DallaTia.Models;
using DallaTia.Settings;

namespace DallaTia.Desktop.Screens;

/// <summary>
///     "Quick Actions" — the ticker message settings and the sound effects, put together because
///     they're the two things you reach for while hosting rather than while setting a show up.
/// </summary>
public sealed class QuickActionsScreen : IScreen
{
    /// <summary>
    /// Shared store: its Settings object is read for display and changed in place before each save.
    /// </summary>
    private readonly UserSettingsStore _settings;
    private readonly CheckBox          _ticker;
    private readonly CheckBox          _upNext;
    private readonly CheckBox          _requestsCode;
    private readonly ComboBox          _message;
    private readonly Button            _show;
    private readonly Button            _clear;
    /// <summary>
    /// Last seen HideQuickActions value, kept so HiddenChanged is raised only when the setting
    /// actually flips.
    /// </summary>
    private bool                       _hidden;
    /// <summary>
    /// True only while ShowSettings sets the checkboxes; the IsCheckedChanged handlers call Save,
    /// which returns early during that time instead of saving the values it was just given.
    /// </summary>
    private bool                       _showing;

    public QuickActionsScreen(UserSettingsStore settings, Music.SoundEffectsPlayer effects,
                              Catalog.CatalogService catalog, AppEvents events)
    {
        // These four are assigned first because BuildSoundEffects runs inside the scroll content
        // initializer below and already reads _effects through ShowSoundEffects.
        _settings = settings;
        _effects  = effects;
        _catalog  = catalog;
        _events   = events;

        _ticker = Check("Show a scrolling ticker along the bottom of the lyrics screen");
        _upNext = Check("Say who's up next");

        _requestsCode = Check("Say how to request songs, while taking requests");

        // Editable, so the message can be something new as well as one picked from the log — and
        // Enter has to do something, or it reads as a form that hasn't worked.
        _message = new ComboBox { IsEditable = true, MinWidth = 300, HorizontalAlignment = HorizontalAlignment.Stretch };

        _show  = new Button { Content = "Show", MinWidth = 75, HorizontalContentAlignment = HorizontalAlignment.Center };
        _clear = new Button { Content = "Clear", MinWidth = 75, HorizontalContentAlignment = HorizontalAlignment.Center };

        // The message takes the star column and the two buttons take only their own width.
        Grid entry = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing     = 6,
        };
        Look.Put(entry, _message, 0, 0);
        Look.Put(entry, _show,    0, 1);
        Look.Put(entry, _clear,   0, 2);

        StackPanel tickerPanel = new()
        {
            Spacing = 6,
            Children =
            {
                _ticker,
                _upNext,
                _requestsCode,
                entry,
            },
        };

        // Scrolled: at a small screen height, what's below isn't reachable otherwise.
        ScrollViewer scroll = new() { Padding = new Thickness(12) };

        scroll.Content = new StackPanel
        {
            Spacing  = 12,
            Children =
            {
                new StackPanel
                {
                    Spacing  = 4,
                    Children =
                    {
                        new TextBlock { Text = "Ticker", FontWeight = FontWeight.Bold },
                        Look.Box(tickerPanel),
                    },
                },
                new StackPanel
                {
                    Spacing  = 4,
                    Children =
                    {
                        new TextBlock { Text = "Sound effects", FontWeight = FontWeight.Bold },
                        Look.Box(BuildSoundEffects()),
                    },
                },
            },
        };

        View = scroll;

        // IsChecked is a nullable bool on a CheckBox, so an indeterminate state is stored as off.
        _ticker.IsCheckedChanged += (_, _) => Save(s => s.LyricsScreenShowsTicker        = _ticker.IsChecked ?? false);
        _upNext.IsCheckedChanged += (_, _) => Save(s => s.LyricsScreenTickerShowsUpNext = _upNext.IsChecked ?? false);

        _requestsCode.IsCheckedChanged += (_, _) => Save(s => s.LyricsScreenTickerShowsRequestsCode = _requestsCode.IsChecked ?? false);

        // Whether Show is enabled depends on the text, so it is recomputed on every Text change,
        // typed or picked.
        _message.PropertyChanged += (_, e) =>
        {
            if (e.Property == ComboBox.TextProperty) ShowShowButton();
        };

        // Tunnel routing lets this see Enter before the ComboBox handles it. With the drop-down
        // open, Enter is left alone so it picks the highlighted entry. When Show is disabled,
        // Enter is ignored as well.
        _message.AddHandler(InputElement.KeyDownEvent,
                            (_, e) =>
                            {
                                if (e.Key == Key.Enter && !_message.IsDropDownOpen && _show.IsEnabled)
                                {
                                    // Marked handled so the ComboBox does not also act on this
                                    // Enter.
                                    e.Handled = true;

                                    ShowMessage();
                                }
                            },
                            RoutingStrategies.Tunnel, handledEventsToo: false);

        _show.Click  += (_, _) => ShowMessage();
        // Clear removes the stored message but leaves the ticker switch as it is.
        _clear.Click += (_, _) =>
        {
            _message.Text = "";

            Save(s => s.LyricsScreenTickerMessage = null);
        };

        // Seeded before Changed is subscribed, so the first comparison in OnSettingsChanged has a
        // baseline.
        _hidden = settings.Settings.HideQuickActions;

        ShowSettings();

        // Post queues the refresh on the UI thread, so it runs there whichever thread raised
        // Changed.
        settings.Changed += (_, _) => Dispatcher.UIThread.Post(OnSettingsChanged);
    }

    public string NavigationText => "Quick Actions";

    public Avalonia.Controls.Control View { get; }

    /// <summary>
    /// Read live from settings, unlike _hidden, which only tracks transitions.
    /// </summary>
    public bool Hidden => _settings.Settings.HideQuickActions;

    /// <summary>
    /// An action the caller applies to a UserSettings object to hide this screen.
    /// </summary>
    public Action<UserSettings> HideInSettings => s => s.HideQuickActions = true;

    public event EventHandler? HiddenChanged;

    private void OnSettingsChanged()
    {
        ShowSettings();
        ShowSoundEffects();

        // Only a real change raises HiddenChanged; other settings events just redraw.
        if (_settings.Settings.HideQuickActions != _hidden)
        {
            _hidden = _settings.Settings.HideQuickActions;

            HiddenChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void ShowSettings()
    {
        UserSettings s = _settings.Settings;
        _showing = true;

        // The finally resets _showing even if a setter throws, so later saves are not blocked.
        try
        {
            _ticker.IsChecked       = s.LyricsScreenShowsTicker;
            _upNext.IsChecked       = s.LyricsScreenTickerShowsUpNext;
            _requestsCode.IsChecked = s.LyricsScreenTickerShowsRequestsCode;
        }
        finally
        {
            _showing = false;
        }

        // The two sub-options stay visible with their values but can only be changed while the
        // ticker is on.
        _upNext.IsEnabled       = s.LyricsScreenShowsTicker;
        _requestsCode.IsEnabled = s.LyricsScreenShowsTicker;

        // Only offered while requests aren't hidden.
        _requestsCode.IsVisible = !s.RequestsHidden;

        // Re-bind only when the list differs: clearing and re-binding the same strings would
        // reset the open drop-down's highlight on every settings event.
        List<string> messages = s.RecentTickerMessages;

        // On the first call ItemsSource is null, so the pattern fails and the list is bound. The
        // ToList copy means the comparison is always against a snapshot, not the settings list
        // itself.
        if (_message.ItemsSource is not IEnumerable<string> last || !last.SequenceEqual(messages))
        {
            // Rebinding the items can change Text, so the typed text is saved and put back.
            string typed = _message.Text;

            _message.ItemsSource = messages.ToList();

            _message.Text = typed;
        }

        // Don't overwrite what's being typed.
        if (!_message.IsKeyboardFocusWithin)
        {
            // Outside focus, the box mirrors the stored message; an empty box means no message is
            // stored.
            _message.Text = s.LyricsScreenTickerMessage ?? "";
        }

        // Clear is enabled only while a message is stored.
        _clear.IsEnabled = s.LyricsScreenTickerMessage != null;

        ShowShowButton();
    }

    private string? TypedMessage
    {
        get
        {
            // Trimmed, and blank or whitespace-only text counts as no message.
            string? message = _message.Text?.Trim();

            return message is { Length: > 0 } ? message : null;
        }
    }

    /// <summary>
    ///     Show puts the typed message up.  Possible only while the typed message is real and
    ///     different from what's showing.
    /// </summary>
    private void ShowShowButton()
    {
        string? message = TypedMessage;

        // Example: stored "Break" with the ticker on, and " Break " typed, gives "Break" after
        // trimming, so Show is disabled. If the ticker is off, Show stays enabled, since showing
        // also switches the ticker on.
        _show.IsEnabled = message != null && (message != _settings.Settings.LyricsScreenTickerMessage ||
                                              !_settings.Settings.LyricsScreenShowsTicker);
    }

    private void ShowMessage()
    {
        // What's typed, not what's selected.
        string? message = TypedMessage;

        if (message == null)
        {
            return;
        }

        Save(settings =>
        {
            // And put on, not merely written: the ticker is the reason you'd type one.
            settings.LyricsScreenTickerMessage = message;
            settings.LyricsScreenShowsTicker   = true;

            // Most recent first, earlier copies of the same text removed, capped at ten. Example:
            // with ten stored A to J and B shown, the list becomes B, A, C to J. Showing a new K
            // gives K, A to I, and J drops off.
            settings.RecentTickerMessages =
            [
                message,
                ..settings.RecentTickerMessages
                          .Where(m => m != message)
                          .Take(9),
            ];
        });
    }

    private void Save(Action<UserSettings> change)
    {
        // Set by ShowSettings; stops programmatic checkbox changes from being saved back.
        if (_showing)
        {
            return;
        }

        // The change is made in memory first. If saving fails, it is not undone, and ShowSettings
        // redraws the controls from the settings as they now are.
        change(_settings.Settings);

        try
        {
            _settings.Save();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowSettings();
        }
    }

    /// <summary>
    /// Wrapped so long option texts fit a narrow window.
    /// </summary>
    private static CheckBox Check(string text) => new() { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } };

    // The sound effects: a grid of buttons showing the names of their sounds, with a status
    // line under them.  A coloured background shows which sound is playing.
    private readonly Button[]     _effectButtons = new Button[12];
    private readonly TextBlock[]  _effectNames   = new TextBlock[12];
    private readonly TextBlock    _effectsStatus = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Music.SoundEffectsPlayer _effects;
    private readonly Catalog.CatalogService   _catalog;
    private readonly AppEvents                _events;
    /// <summary>
    /// Redraws the remaining time four times a second; ShowSoundEffects enables it only while
    /// something plays.
    /// </summary>
    private readonly DispatcherTimer          _effectsTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    // Four a row, three rows.
    private const int EffectColumns = 4;

    private static readonly IBrush PlayingBrush = new SolidColorBrush(Color.Parse("#C2339A"));

    // Two taps before the first sound has started could start two.
    private bool _startingEffect;

    /// <summary>
    /// Builds three Auto-height rows of four equal star columns, one button per slot, with the
    /// status line below.
    /// </summary>
    private Control BuildSoundEffects()
    {
        Grid grid = new();

        for (int column = 0; column < EffectColumns; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        }

        const int effectRows = 3;

        for (int row = 0; row < effectRows; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (int index = 0; index < _effectButtons.Length; index++)
        {
            // A for loop's variable is shared across iterations, so each closure needs its own
            // copy, or every button would see the final value.
            int slot = index;

            // The name, centred.  A transparent two-line copy under it sets the height, so
            // changing names never re-lays-out the grid.
            TextBlock   label;
            const string silent = "X\nX";
            _effectNames[index] = label = new TextBlock
            {
                TextWrapping      = TextWrapping.Wrap,
                TextTrimming      = TextTrimming.CharacterEllipsis,
                TextAlignment     = TextAlignment.Center,
                MaxLines          = 2,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment   = VerticalAlignment.Center,
            };

            // A Panel stacks its children in one cell, so the invisible two-line text fixes the
            // height whatever the label shows.
            Panel content = new()
            {
                Children =
                {
                    new TextBlock
                    {
                        Text            = silent,
                        Opacity         = 0,
                        IsHitTestVisible = false,
                    },

                    label,
                },
            };

            // Each button gets its own context menu bound to its slot.
            _effectButtons[index] = new Button
            {
                Content                 = content,
                HorizontalAlignment     = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment   = VerticalAlignment.Center,
                Margin                  = new Thickness(0, 0, 6, 6),
                ContextMenu             = MakeEffectMenu(slot),
            };

            Button button = _effectButtons[index];
            button.Click += (_, _) => EffectButtonClicked(slot);

            // A sound file can be dropped on, replacing what's there; you rename afterwards.
            DragDrop.SetAllowDrop(button, true);

            // Copy is offered only for a single acceptable file; anything else shows as no drop.
            button.AddHandler(DragDrop.DragOverEvent, static (_, e) => e.DragEffects = DroppedSoundFile(e) != null
                                                                                           ? DragDropEffects.Copy
                                                                                           : DragDropEffects.None,
                              RoutingStrategies.Direct | RoutingStrategies.Bubble);

            button.AddHandler(DragDrop.DropEvent, (_, e) =>
                                                  {
                                                      if (DroppedSoundFile(e) is { } file)
                                                      {
                                                          // The name starts as the file name without its
                                                          // extension, for example "Airhorn" from
                                                          // "Airhorn.mp3".
                                                          SetEffect(slot, new SoundEffect(Path.GetFileNameWithoutExtension(file), file));
                                                      }
                                                  },
                              RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Slot 5 lands in row 5 / 4 = 1 and column 5 % 4 = 1.
            Grid.SetRow(button,    slot / EffectColumns);
            Grid.SetColumn(button, slot % EffectColumns);

            grid.Children.Add(button);
        }

        _effectsTimer.Tick += (_, _) => ShowSoundEffects();

        _effects.Changed += (_, _) => ShowSoundEffects();

        // Fills the labels once at build time, before any player event arrives.
        ShowSoundEffects();

        StackPanel panel = new() { Spacing = 0 };

        panel.Children.Add(grid);
        panel.Children.Add(_effectsStatus);

        return panel;
    }

    private ContextMenu MakeEffectMenu(int index)
    {
        MenuItem choose = new() { Header = "Choose Sound...", };
        MenuItem rename = new() { Header = "Rename...", };
        MenuItem clear  = new() { Header = "Clear", };

        // Each menu item works on the slot index captured when the menu was made.
        choose.Click += async (_, _) => await ChooseEffectAsync(index);

        rename.Click += async (_, _) =>
                        {
                            // Renames only when the slot holds a sound and the dialog returns a
                            // name.
                            if (_effects.Get(index) is { } effect &&
                                await Dialogs.AskNameAsync(View, "Rename Sound", effect.Name) is { } name)
                            {
                                // The with-expression copies the effect and keeps its file path.
                                SetEffect(index, effect with { Name = name });
                            }
                        };

        clear.Click += (_, _) => SetEffect(index, null);

        ContextMenu menu = new();
        menu.Items.Add(choose);
        menu.Items.Add(rename);
        menu.Items.Add(clear);

        // Recomputed on each opening because the slot's contents can change between openings.
        menu.Opening += (_, _) => rename.IsEnabled = clear.IsEnabled = _effects.Get(index) != null;

        return menu;
    }

    /// <summary>
    /// Order of cases: an empty slot opens the picker, the playing slot stops, and anything else is
    /// looked up in the catalog and played.
    /// </summary>
    private async void EffectButtonClicked(int index)
    {
        if (_effects.Get(index) == null)
        {
            await ChooseEffectAsync(index);

            return;
        }

        // Tapping the one that's playing stops it.
        if (_effects.Playing == index)
        {
            _effects.Stop();

            return;
        }

        // A karaoke zip plays as a song — and a file you've since removed or moved says so,
        // rather than doing nothing at all.
        if (_effects.Get(index) is not { } selection || _startingEffect)
        {
            return;
        }

        _startingEffect = true;

        CatalogSong? song;

        try
        {
            // The catalog entry, when there is one, supplies silence offsets; database errors are
            // treated as not found.
            song = await _catalog.FindByFileAsync(selection.FilePath);
        }
        catch (Exception e) when (e is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            song = null;
        }
        finally
        {
            // Reset in finally, so other exceptions do not leave taps blocked.
            _startingEffect = false;
        }

        // Karaoke zips go to the main playback instead of the effects player.
        if (Music.SoundEffectsPlayer.IsKaraoke(selection))
        {
            PlayAsSong(selection, song);

            return;
        }

        // Again here, for a sound that's no longer there — the call below refuses it, but this
        // is where the screen would say why.
        try
        {
            _effectsStatus.Text = "";

            // Offsets are null when the file is not in the catalog; a refusal from the player
            // shows its message in the status line.
            _effects.Play(index, song?.LeadingSilenceEndMs, song?.TrailingSilenceStartMs);
        }
        catch (InvalidOperationException e)
        {
            _effectsStatus.Text = e.Message;
        }
    }

    /// <summary>
    ///     A karaoke zip, played as a song — with the catalog's details and silence offsets for
    ///     it when it's in there, otherwise under the sound's own name.
    /// </summary>
    private void PlayAsSong(SoundEffect effect, DallaTia.Models.CatalogSong? song)
    {
        // A zip removed or moved since it was chosen says so.
        if (!File.Exists(effect.FilePath))
        {
            _effectsStatus.Text = Path.GetFileName(effect.FilePath) + " isn't there any more.";

            return;
        }

        _effectsStatus.Text = "";

        // With a catalog match, the catalog's song, artist, disc and silence offsets are used;
        // otherwise only the effect's name and path, with the offsets null.
        _events.RequestPlay(song != null
                                ? new Playback.NowPlaying("",
                                                          song.SongName,
                                                          song.ArtistName,
                                                          song.DiscName,
                                                          effect.FilePath,
                                                          null,
                                                          null,
                                                          song.LeadingSilenceEndMs,
                                                          song.TrailingSilenceStartMs,
                                                          0,
                                                          0,
                                                          null)
                                : new Playback.NowPlaying("",
                                                          effect.Name,
                                                          "",
                                                          null,
                                                          effect.FilePath,
                                                          null,
                                                          null,
                                                          null,
                                                          null,
                                                          0,
                                                          0,
                                                          null));
    }

    private async Task ChooseEffectAsync(int index)
    {
        // Without a window there is no storage provider, so nothing opens.
        if (TopLevel.GetTopLevel(View) is not { } window)
        {
            return;
        }

        IStorageFolder? suggestedStart = null;

        // The picker starts in the current sound's folder, but only if that folder still exists.
        if (_effects.Get(index) is { } current &&
            Path.GetDirectoryName(current.FilePath) is { } folder &&
            Directory.Exists(folder))
        {
            suggestedStart = await window.StorageProvider.TryGetFolderFromPathAsync(folder);
        }

        IReadOnlyList<IStorageFile> files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title                = "Choose Sound",
            AllowMultiple        = false,
            SuggestedStartLocation = suggestedStart,
            FileTypeFilter       =
            [
                new FilePickerFileType("Sounds and karaoke zips")
                {
                    // Each library extension is prefixed with an asterisk to make a file pattern.
                    Patterns = [..Music.MusicLibrary.Extensions.Select(extension => "*" + extension)],
                },
            ],
        });

        // Only a single pick with a local path is used; cancelling or a non-local item leaves the
        // slot unchanged.
        if (files is [{ } file] && file.TryGetLocalPath() is { } path)
        {
            SetEffect(index, new SoundEffect(Path.GetFileNameWithoutExtension(path), path));
        }
    }

    /// <summary>
    ///     The single sound file that's been dropped on, or <c>null</c> for anything else.
    /// </summary>
    private static string? DroppedSoundFile(DragEventArgs e) => e.DataTransfer.TryGetFiles() is { Length: 1 } files &&
                                                                files[0].TryGetLocalPath() is { } file &&
                                                                Music.MusicLibrary.CanAdd(file)
                                                        ? file
                                                        : null;

    /// <summary>
    /// Used by drops, picks, renames and clears: sets the slot, clears any old status, saves and
    /// redraws.
    /// </summary>
    private void SetEffect(int index, SoundEffect? effect)
    {
        _effects.Set(index, effect);
        _effectsStatus.Text = "";

        try
        {
            _settings.Save();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The in-memory change stands for the session either way; say nothing.
        }

        ShowSoundEffects();
    }

    /// <summary>
    /// Redraws every slot from the player's current state; called by the timer, player events and
    /// settings changes.
    /// </summary>
    private void ShowSoundEffects()
    {
        for (int index = 0; index < _effectButtons.Length; index++)
        {
            Button          button = _effectButtons[index];
            SoundEffect?    effect = _effects.Get(index);
            bool            playing = _effects.Playing == index;
            if (effect != null)
            {
                // The name, then how much is left of it while it's playing.
                _effectNames[index].Text = playing && _effects.Remaining is { } time
                                               ? effect.Name + " (" + FormatLength(time) + ")"
                                               : Music.SoundEffectsPlayer.IsKaraoke(effect)
                                                   ? effect.Name + "\nwith lyrics"
                                                   : effect.Name;
            }
            else
            {
                _effectNames[index].Text = "Choose Sound...";
            }

            if (playing)
            {
                button.Background = PlayingBrush;
                button.Foreground = Brushes.White;
            }
            else
            {
                // Clearing returns the button to its theme's background instead of fixing a
                // colour.
                button.ClearValue(TemplatedControl.BackgroundProperty);

                if (effect == null)
                {
                    // Empty slots are greyed to set them apart from assigned ones.
                    button.Foreground = Brushes.Gray;
                }
                else
                {
                    button.ClearValue(TemplatedControl.ForegroundProperty);
                }
            }
        }

        // The time left counts down only while a sound plays.
        _effectsTimer.IsEnabled = _effects.Playing is not null;
    }

    /// <summary>
    /// Example: 1 h 2 min 5 s gives "1:02:05", and 75 seconds gives "1:15"; under an hour, minutes
    /// are not zero-padded.
    /// </summary>
    private static string FormatLength(TimeSpan time) => time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{(int)time.TotalMinutes}:{time.Seconds:00}";
}
