/*
 * Asks the host to confirm dismissing a request, with an optional reason of up to 200 characters.
 * Dismiss returns the trimmed reason, while Cancel, closing the window, or having no owner window
 * returns null.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DallaTia.Desktop.Screens;

/// <summary>Asks the host to confirm dismissing a request, with an optional reason the singer sees.</summary>
public static class DismissReasonWindow
{
    /// <summary>
    /// Null means don't dismiss, and an empty string means dismiss without a reason, so callers
    /// must tell the two apart.
    /// </summary>
    public static async Task<string?> AskAsync(Control owner, string singerName, string songName)
    {
        var parent = Dialogs.OwnerOf(owner); if (parent is null) return null; // Nowhere to hang it.
        var reason = new TextBox { Width = 380, MaxLength = 200 };
        var body = new StackPanel
        {
            Spacing = 4,
            Children =
            {
                new TextBlock { Text = $"Dismiss {singerName}'s request for {songName}?", MaxWidth = 380, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) },
                new TextBlock { Text = "Why (optional; the singer sees this):" },
                reason,
            },
        };
        var confirm = new Button { Content = "Dismiss", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        var dialog = Dialogs.Make("Dismiss Request", body, confirm, cancel);
        confirm.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        dialog.Opened += (_, _) => reason.Focus();
        // Closing without a result gives false and so null; "  too loud " comes back as "too
        // loud".
        return await dialog.ShowDialog<bool>(parent) ? (reason.Text ?? "").Trim() : null;
    }
}
