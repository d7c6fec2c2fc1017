/*
 * Shows a modal dialog that lists blocked requesters, each row labelled by the singer names it
 * used, and lets the host unblock them one at a time. The Unblock button is enabled only while a
 * row is selected. Each click calls the requests service, removes the row on success and reports
 * the outcome in the message line below the list. If the service can't be reached or the call
 * times out, the row stays in place and the message shows the error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using System.Net.Http;
using DallaTia.Requests;

namespace DallaTia.Desktop.Screens;

/// <summary>Lists the blocked requesters and lets the host unblock them through <see cref="IRequestService"/>.</summary>
public static class BlockedSingersWindow
{
    /// <summary>
    /// Returns at once if no owner window is found; otherwise it completes when the dialog closes.
    /// </summary>
    public static async Task ShowAsync(Control owner, IRequestService requests, IReadOnlyList<BlockedRequester> blocked)
    {
        var parent = Dialogs.OwnerOf(owner); if (parent is null) return; // Nowhere to hang it.
        var entries = new AvaloniaList<Entry>(blocked.Select(b => new Entry(b))); // A row per requester.
        var list = new ListBox { ItemsSource = entries, Height = 200, Width = 400 };
        var message = new TextBlock { MaxWidth = 400, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var unblock = new Button { Content = "Unblock", MinWidth = 80, IsEnabled = false };
        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 80 };
        var body = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                RequestSingerWindow.Text("These phones can't send you requests until the session ends. Unblocking one brings back anything it sent that you hadn't dealt with."),
                new Border { BorderBrush = Look.Line, BorderThickness = new Thickness(1), Child = list },
                message,
            },
        };
        var dialog = Dialogs.Make("Blocked Singers", body, unblock, close);
        close.Click += (_, _) => dialog.Close();
        list.SelectionChanged += (_, _) => unblock.IsEnabled = list.SelectedItem is not null;
        // This runs after the SelectionChanged handler is attached so that handler enables Unblock
        // for the first row; done earlier, the button would stay disabled.
        if (entries.Count > 0) list.SelectedIndex = 0;
        unblock.Click += async (_, _) =>
        {
            if (list.SelectedItem is not Entry entry) return;
            // The button stays disabled while awaiting so a second click can't start another
            // unblock for the same row.
            unblock.IsEnabled = false;
            try
            {
                await requests.UnblockAsync(entry.Requester.Id); entries.Remove(entry); // Off the list, so the row can't be unblocked twice.
                message.Text = $"Unblocked {entry}";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { message.Text = $"Couldn't reach the requests service: {ex.Message}"; } // Service's down; the row's still here to try again.
            finally { unblock.IsEnabled = list.SelectedItem is not null; }
        };
        await dialog.ShowDialog(parent);
    }

    /// <summary>A blocked requester, shown by the singer names it used.</summary>
    private sealed record Entry(BlockedRequester Requester)
    {
        /// <summary>
        /// A requester with no names shows "(unknown)"; the names "Ann" and "Bo" show as "Ann, Bo".
        /// </summary>
        public override string ToString() => string.Join(", ", Requester.SingerNames.DefaultIfEmpty("(unknown)"));
    }
}
