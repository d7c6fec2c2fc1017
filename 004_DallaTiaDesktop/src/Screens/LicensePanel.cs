/*
 * Shows the licence and trial state of this computer and lets the buyer activate a key, free a
 * seat taken by another computer, deactivate here, buy a licence or check for updates. ShowLicense
 * redraws the status line and which controls show from the licence's grant and the trial, while
 * ShowButtons only sets what is enabled. Every network action goes through RunAsync, which allows
 * one at a time through the shared _busy flag, reports network failures and always calls
 * ShowLicense when it ends. When activation finds every seat taken, Show fills the free-up list,
 * and FreeUpAsync then frees the chosen computer and activates again.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using DallaTia.Desktop.Updates;
using DallaTia.Licensing;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// The panel lays out and wires its own controls; LicenseService and TrialService hold the state it
/// shows and are not owned by it.
/// </summary>
public sealed class LicensePanel : StackPanel
{
    private readonly LicenseService _license;
    private readonly TrialService _trial;

    private readonly TextBlock _status;
    private readonly TextBox _key;
    private readonly Button _activate;
    private readonly Button _buy;
    private readonly Button _deactivate;
    private readonly Button _update;

    private readonly TextBlock _message;
    private readonly StackPanel _freeUp;
    private readonly ListBox _computers;

    /// <summary>
    /// Set only while RunAsync is running an operation, so a second click, a press of Enter or a
    /// trial change can't start another one at the same time.
    /// </summary>
    private bool _busy;
    // Deactivating takes the licence off this computer without being asked to take it on another: the one
    // button that can cost a choice, so the first press only warns you, and a second one does it.
    private bool _deactivateArmed;
    /// <summary>
    /// The pending six-second timer that disarms the deactivate button; it is disposed before a new
    /// one starts, so an earlier press can't disarm a later one early.
    /// </summary>
    private IDisposable? _disarm;

    public LicensePanel(LicenseService license, TrialService trial, IAppUpdates updates)
    {
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
        _key = new TextBox { Width = 360, MaxLength = 60, PlaceholderText = "EKJ-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX" };
        _activate = new Button { Content = "Activate" };
        _buy = new Button { Content = "Buy DallaTia..." };
        _deactivate = new Button { Content = $"Deactivate on this {Computer}" };
        _update = new Button { Content = "Check for Updates..." };
        _message = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left, IsVisible = false };
        _freeUp = new StackPanel { Spacing = 8, IsVisible = false };
        _computers = new ListBox { MaxHeight = 160, Width = 480, HorizontalAlignment = HorizontalAlignment.Left };

        _license  = license;
        _trial    = trial;

        _key.TextChanged += (_, _) => ShowButtons();
        // Enter starts activation only when the Activate button is enabled; Handled is set so the
        // key press goes no further.
        _key.KeyDown += async (_, e) =>
        {
            if (e.Key is Key.Enter && _activate.IsEnabled)
            {
                e.Handled = true;
                await ActivateAsync();
            }
        };
        _activate.Click    += async (_, _) => await ActivateAsync();
        _deactivate.Click  += async (_, _) => await DeactivateAsync();
        _buy.Click         += async (_, _) =>
        {
            // The pricing page opens only when the panel is attached to a window, since the
            // launcher comes from the TopLevel.
            var top = TopLevel.GetTopLevel(this);
            if (top != null) await top.Launcher.LaunchUriAsync(_license.PricingUrl);
        };

        _update.IsVisible = updates.CanCheck;
        _update.Click += async (_, _) =>
        {
            // The button stays disabled for the whole check and is enabled again in finally, even
            // when the check throws.
            _update.IsEnabled = false;
            try { await updates.CheckNowAsync(this); }
            finally { _update.IsEnabled = true; }
        };

        var freeUpHere = new Button { Content = "Free up and activate here" };
        freeUpHere.Click += async (_, _) => await FreeUpAsync();

        var freeUpBack = new Button { Content = "Cancel" };
        freeUpBack.Click += (_, _) => _freeUp.IsVisible = false;

        _freeUp.Children.Add(new TextBlock
        {
            Text = "Choose one to stop using it on, and it will be activated here instead.",
            TextWrapping = TextWrapping.Wrap, MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left
        });
        _freeUp.Children.Add(_computers);
        _freeUp.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { freeUpHere, freeUpBack } });

        // Post queues ShowLicense on the UI thread, so the controls are only changed there
        // whatever thread raises Changed.
        _trial.Changed += (_, _) => Dispatcher.UIThread.Post(ShowLicense);

        Spacing    = 10;
        Children.Add(_status);
        Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                new TextBlock { Text = "Licence key:", VerticalAlignment = VerticalAlignment.Center },
                _key, _activate
            }
        });
        Children.Add(_message);
        Children.Add(_freeUp);
        Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            Children =
            {
                _buy, _deactivate, _update,
            }
        });

        Children.Add(new TextBlock
        {
            Text = $"This is DallaTia {AboutWindow.Version}.",
            Foreground = Avalonia.Media.Brushes.Gray, Margin = new Thickness(0, 6, 0, 0)
        });

        // The panel is drawn once from the current state before it is first shown.
        ShowLicense();
    }

    /// <summary>
    /// The computer this app is running on, as the Activations site names it: a Mac, or a PC.
    /// </summary>
    public static string Computer => OperatingSystem.IsMacOS() ? "Mac" : "PC";

    private void ShowLicense()
    {
        var grant = _license.Grant;

        // The order of the arms matters: any grant wins, and an ended trial with a stored key must
        // come before the plain ended trial. The email arm needs a non-null grant with a non-empty
        // email; a grant without one falls to not null.
        _status.Text = grant switch
        {
            { Email: { Length: > 0 } email } => $"DallaTia is licensed to {email} on this {Computer}.{SeatsText(grant)}",
            not null => $"DallaTia is licensed on this {Computer}.{SeatsText(grant)}",

            _ when _trial.Ended && _license.Key != null =>
                $"Your licence isn't active on this {Computer}, and the trial is over. Press Activate to use your licence here.",

            _ when _trial.Ended =>
                $"Your {TrialService.Length.TotalDays:0}-day trial of DallaTia is over. Buy DallaTia, then enter your licence key here to carry on using it.",

            // On this computer there is no licence, but there may be one that just is not active here -
            // either way that is what the field below should say, not that this is the trial.
            _ when _license.Key != null => $"Your licence isn't active on this {Computer}, so this is the trial, which {TrialLeft}. Press Activate to use your licence here.",

            _ => $"This is the trial of DallaTia, which {TrialLeft}. Buy DallaTia to use it for as long as you like. One licence works on Windows or a Mac."
        };

        // The stored key only fills the field in when there is one to fill: the trial's time running out is
        // no reason to remove a key the buyer typed in.
        if (!_key.IsFocused || grant != null)
            _key.Text = _license.Key ?? _key.Text;

        // With a grant the key can't be edited and only Deactivate shows; without one Activate and
        // Buy show instead.
        _key.IsReadOnly      = grant != null;
        _activate.IsVisible  = grant == null;
        _buy.IsVisible       = grant == null;
        _deactivate.IsVisible = grant != null;

        ShowButtons();
    }

    /// <summary>
    /// How many computers a grant is good for, after the word "licensed" on the status line: when the
    /// count is not known, nothing is said about it at all.
    /// </summary>
    private static string SeatsText(LicenseGrant grant) => grant.Seats switch
    {
        > 1    => $" The licence can be used on {grant.Seats} computers at once.",
        1      => $" The licence is for this {Computer} only.",
        _      => ""
    };

    /// <summary>How much of the trial is left, in words the buyer can act on, whether that is days or hours.</summary>
    private string TrialLeft
    {
        get
        {
            var endsAt  = _trial.EndsAt.ToLocalTime();
            var daysLeft = (endsAt.Date - DateTime.Today).Days;

            // Days are counted between calendar dates rather than hours: a trial ending at 09:00
            // tomorrow, seen at 23:00 today, gives 1 and reads "ends tomorrow". Zero or less reads
            // "ends today".
            return daysLeft switch
            {
                > 1  => $"ends in {daysLeft} days, on {endsAt:d MMMM}",
                1    => $"ends tomorrow, at {endsAt:t}",
                _    => $"ends today, at {endsAt:t}"
            };
        }
    }

    private void ShowButtons()
    {
        // A key of only spaces counts as empty, so Activate stays disabled until there is text to
        // send.
        _activate.IsEnabled = !_busy && (_key.Text ?? "").Trim().Length > 0;
        _deactivate.IsEnabled = !_busy;
    }

    /// <summary>A line of feedback for the most recent thing the buyer did; empty hides it.</summary>
    private void Say(string? text)
    {
        _message.Text = text;
        _message.IsVisible = !string.IsNullOrEmpty(text);
    }

    private async Task ActivateAsync()
    {
        // The key is trimmed here because the field may hold spaces that were pasted in with it.
        var key = (_key.Text ?? "").Trim();
        await RunAsync(async () =>
        {
            var result = await _license.ActivateAsync(key);
            Show(result);
        });
    }

    private async Task FreeUpAsync()
    {
        // Nothing is done unless a computer is chosen in the list.
        if (_computers.SelectedItem is not Choice chosen) return;
        var key = (_key.Text ?? "").Trim();

        await RunAsync(async () =>
        {
            // The seat is freed first so that the activation that follows finds one open; if
            // freeing fails with a network error, RunAsync catches it and no activation is tried.
            await _license.FreeUpAsync(key, chosen.Pc);

            var result = await _license.ActivateAsync(key);
            Show(result);
        });
    }

    private void Show(ActivationResult result)
    {
        // The free-up list is hidden first, so an earlier list doesn't stay on screen after a
        // different result.
        _freeUp.IsVisible = false;

        switch (result.Status)
        {
            case ActivationStatus.Activated:
                Say($"Thank you for buying DallaTia. It's activated on this {Computer}.");
                break;

            case ActivationStatus.UnknownKey:
                Say("That isn't a licence key we know. Check it against the one you were given when you bought DallaTia.");
                break;

            case ActivationStatus.Revoked:
                Say("That licence was refunded, so it can't be activated.");
                break;

            // In use elsewhere with an empty list of computers falls through to default, since
            // there would be nothing to choose from.
            case ActivationStatus.InUseElsewhere when result.InUseOn.Count > 0:
                Say($"This licence is already in use on {result.InUseOn.Count} computers, which is as many as it allows.");
                _computers.ItemsSource = result.InUseOn.Select(pc => new Choice(pc)).ToList();
                // The first computer is preselected, so "Free up and activate here" works without
                // a choice being made.
                _computers.SelectedIndex = 0;
                _freeUp.IsVisible = true;
                break;

            default:
                Say("That licence couldn't be activated here. Please let us know through www.karaoke-app.example.");
                break;
        }
    }

    private async Task DeactivateAsync()
    {
        // The first press arms the button for six seconds; a second press inside that time
        // deactivates, and if none comes the timer calls Disarm.
        if (!_deactivateArmed)
        {
            _deactivateArmed = true;
            _deactivate.Content = "Press again to deactivate";
            Say($"Deactivating takes DallaTia back to the trial on this {Computer}, and the licence can be activated on another computer instead.");
            _disarm?.Dispose();
            _disarm = DispatcherTimer.RunOnce(Disarm, TimeSpan.FromSeconds(6));
            return;
        }

        // Disarming before the operation puts the button's label back and stops the timer from
        // firing during it.
        Disarm();

        await RunAsync(async () =>
        {
            await _license.DeactivateAsync();
            Say($"DallaTia is deactivated on this {Computer}.");
        });
    }

    private void Disarm()
    {
        _disarm?.Dispose();
        _deactivateArmed = false;
        _deactivate.Content = $"Deactivate on this {Computer}";
    }

    private async Task RunAsync(Func<Task> operation)
    {
        // A call made while another operation is running is dropped, not queued.
        if (_busy) return;
        _busy = true;
        // The last message is cleared before the operation starts; a message the operation sets
        // stays afterwards, because ShowLicense doesn't touch it.
        Say(null);
        ShowButtons();

        try
        {
            await operation();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Say($"Couldn't reach the DallaTia web site. Check this {Computer} is online and try again. ({ex.Message})");
        }
        finally
        {
            // _busy is cleared before ShowLicense so that the ShowButtons call inside it enables
            // the buttons again.
            _busy = false;
            ShowLicense();
        }
    }

    /// <summary>One named <see cref="ActivatedPc"/>, as a line in the list of computers to free up.</summary>
    private sealed record Choice(ActivatedPc Pc)
    {
        /// <summary>
        /// The list box shows each choice as this text: the machine name, or "A computer" when it
        /// is empty, and the local date it was last used.
        /// </summary>
        public override string ToString() =>
            $"{(Pc.MachineName.Length > 0 ? Pc.MachineName : "A computer")} - last used {Pc.LastSeenAt.ToLocalTime():d MMMM yyyy}";
    }
}
