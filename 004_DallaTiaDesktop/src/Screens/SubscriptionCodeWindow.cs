/*
 * Shows the host the state of their song-request subscription and lets them enter the subscription
 * code they were emailed. When the dialog opens it fetches the standing from GetSubscriptionAsync
 * and puts Describe's sentence in the status line. Use This Code sends the box's text to
 * EnterSubscriptionCodeAsync, and Subscribe opens the pricing page in the browser. The task
 * returns true when a code is accepted. As in ChooseCodeWindow, a busy flag and Refresh disable
 * the buttons while a request is running, and the same capitalising code box is reused.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DallaTia.Requests;

namespace DallaTia.Desktop.Screens;

public static class SubscriptionCodeWindow
{
    public static async Task<bool> AskAsync(Control? owner, IRequestService requests)
    {
        var host = Dialogs.OwnerOf(owner);
        // The top level is only looked up once an owner window is found. Both are needed, the top
        // level for its Launcher to open the browser.
        var top = host == null ? null : TopLevel.GetTopLevel(owner!);
        if (host == null || top == null) { return false; }

        // The box starts with the code already stored, or empty. It allows 40 characters, room for
        // the longer format with dashes.
        var code = ChooseCodeWindow.CodeBox(requests.SubscriptionCode ?? "", 40);

        // This placeholder is replaced when the check started in Opened finishes.
        var standing = new TextBlock
        {
            Text = "Checking your subscription...",
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
            MinHeight = 36,
        };
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 440, MinHeight = 36 };
        var use = new Button { Content = "Use This Code", IsDefault = true, MinWidth = 80 };
        var subscribe = new Button { Content = "Subscribe...", MinWidth = 80 };
        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 80 };

        var panel = new StackPanel { Spacing = 6, Width = 440 };
        panel.Children.Add(RequestSingerWindow.Text("Song requests are part of Karaoke Songbook, which is a subscription. "
            + "When you subscribe you're emailed a code: enter it here. It works on all your computers, so enter it on "
            + "each one you use.", quiet: false));
        panel.Children.Add(standing);
        panel.Children.Add(CodeRow(code));
        panel.Children.Add(new TextBlock
        {
            Text = "It looks like KSB-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX. Capitals, dashes and spaces don't matter.",
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
        });
        panel.Children.Add(message);

        var dialog = Dialogs.Make("Karaoke Songbook Subscription", panel, use, subscribe, close);
        bool busy = false;

        void Refresh()
        {
            // At least 10 characters after trimming turn the button on. The text sent below is
            // passed as typed, not trimmed.
            use.IsEnabled = !busy && (code.Text ?? "").Trim().Length >= 10;
            subscribe.IsEnabled = !busy;
        }

        code.TextChanged += (_, _) => Refresh();
        Refresh();

        use.Click += async (_, _) =>
        {
            if (!use.IsEnabled) { return; }
            // Clearing the message removes any error left from the last attempt.
            busy = true; Refresh(); message.Text = "";
            try
            {
                switch (await requests.EnterSubscriptionCodeAsync(code.Text ?? ""))
                {
                    case EnterCodeResult.Ok: dialog.Close(true); break;
                    case EnterCodeResult.Ended:
                        message.Text = "That subscription has ended. Press Subscribe to start another."; break;
                    // Any result other than Ok or Ended is treated as an unknown code.
                    default:
                        message.Text = "That isn't a code we know. Check it against the email you were sent, "
                            + "and try again."; break;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                message.Text = "Couldn't reach the requests service: " + ex.Message;
            }
            finally { busy = false; Refresh(); }
        };
        // The Uri constructor resolves "pricing" against JoinUrl. A base ending in a slash gets it
        // added as a new segment; otherwise it replaces the last segment. The launch result is not
        // checked.
        subscribe.Click += async (_, _) => await top.Launcher.LaunchUriAsync(new Uri(requests.JoinUrl, "pricing"));
        close.Click += (_, _) => dialog.Close(false);

        // The status is fetched after the window appears, so the dialog opens at once. On a
        // network failure or timeout, the status line says why instead.
        dialog.Opened += async (_, _) =>
        {
            code.Focus();
            code.SelectAll();
            try { standing.Text = Describe(await requests.GetSubscriptionAsync()); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                standing.Text = "Couldn't reach the requests service to check: " + ex.Message;
            }
        };
        return await dialog.ShowDialog<bool>(host);
    }

    /// <summary>
    /// The checks run in order, and the first match wins. Free-night counts come before everything
    /// else, including an ended link.
    /// </summary>
    internal static string Describe(SubscriptionStanding standing)
    {
        // The free nights get a count, so the host knows what's left before it stops, and a sentence
        // that tells them what to do about it.
        if (standing is { FreeNights: { } nights, FreeNightsUsed: { } used })
        {
            var after = standing.Linked ? "Your subscription has ended, so you're on free nights. " : "";
            // For example, with 5 nights and 2 used it reads "used 2 of your 5". With 5 used it
            // reads "used all 5". If the standing is linked, the ended-subscription sentence comes
            // first.
            return used < nights
                ? $"{after}Free trial: you've used {used} of your {nights} free nights of taking requests. "
                    + "Subscribe to keep taking them after that."
                : $"{after}You've used all {nights} free nights of taking requests. Press Subscribe to keep taking them.";
        }

        // Without a linked code, the wording depends on whether a subscription is required yet.
        if (!standing.Linked)
        {
            return standing.Required
                ? "No subscription code has been entered on this computer yet."
                : "Song requests don't need a subscription at the moment, but they will. You can enter your code now.";
        }
        if (!standing.Active)
        {
            return "Your subscription has ended. Press Subscribe to start another.";
        }
        // Checked only after Active, so an ended link never reaches this point.
        if (standing.Status == "free")
        {
            return "You have free access.";
        }

        // EndsAt being set is taken to mean the subscription was cancelled. It is shown in local
        // time as day, month name and year.
        var ends = standing.EndsAt is { } date
            ? $" It ends on {date.LocalDateTime:d MMMM yyyy}, as you've cancelled it."
            : "";
        // Any status other than "trialing" here reads as an active subscription.
        return (standing.Status == "trialing" ? "Your free trial is running." : "Your subscription is active.") + ends;
    }

    internal static Grid CodeRow(TextBox box)
    {
        // Passes straight through, so both dialogs lay out their code row the same way.
        return ChooseCodeWindow.CodeRow(box);
    }
}
