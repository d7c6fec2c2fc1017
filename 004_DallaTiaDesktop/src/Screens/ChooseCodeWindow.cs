/*
 * Shows a modal dialog that changes the code singers use to reach the host's request page, which
 * is also built into the QR code. The host can either type a code, which is sent to
 * ChooseCodeAsync, or ask for a random one through ReplaceQrCodeAsync. The task returns true when
 * a change is accepted and the dialog closes with true. A local busy flag and Refresh keep both
 * buttons disabled while a request is running. CodeBox and CodeRow are also used by the
 * subscription dialog.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using DallaTia.Requests;

namespace DallaTia.Desktop.Screens;

public static class ChooseCodeWindow
{
    public static async Task<bool> AskAsync(Control? owner,
        IRequestService requests, string current)
    {
        var host = Dialogs.OwnerOf(owner);
        // With no owner window found, nothing is shown and the answer is false.
        if (host == null) { return false; }

        // The box holds at most 20 characters, matching the limit given in the hint below it.
        var code = CodeBox(current, 20);

        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 440, MinHeight = 36 };
        var use = new Button { Content = "Use This Code", IsDefault = true, MinWidth = 80 };
        var random = new Button { Content = "Random Code", MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };

        var panel = new StackPanel { Spacing = 6, Width = 440 };
        panel.Children.Add(RequestSingerWindow.Text("This code is in your QR code, and what singers type in instead. "
            + "Choose one that suits you, such as the name of your show, or have a random one made.\n\n" +
            "The old code stops working straight away, including any QR codes you've printed or put up: you'll need to "
            + "print new ones. Choose it once and keep it. If you use DallaTia on two computers with the same licence, "
            + "they share one code.", quiet: false));
        panel.Children.Add(CodeRow(code));
        panel.Children.Add(new TextBlock
        {
            Text = "4 to 20 letters and digits, no spaces.",
            Foreground = Brushes.Gray,
        });
        panel.Children.Add(message);

        var dialog = Dialogs.Make("Change QR Code", panel, use, random, cancel);
        // This is shared by Refresh and Apply. It stays true while a request is running, so
        // neither button can start a second request at the same time.
        bool busy = false;

        void Refresh()
        {
            // Only the length is checked here, after trimming; for example, "  AB  " trims to 2
            // characters and leaves the button off. Any other rule is left to the service's
            // answer.
            use.IsEnabled = !busy && (code.Text ?? "").Trim().Length >= 4;
            random.IsEnabled = !busy;
        }

        // Runs one change request and turns its result into either closing the dialog or a
        // message.
        async Task Apply(Func<Task<ChooseCodeResult>> change)
        {
            busy = true; Refresh(); message.Text = "";
            try
            {
                switch (await change())
                {
                    case ChooseCodeResult.Ok: dialog.Close(true); break;
                    case ChooseCodeResult.Taken: message.Text = "Someone else already has that code. Please choose another."; break;
                    // Any result other than Ok or Taken ends up here.
                    default: message.Text = "A code is 4 to 20 letters and digits, and can't be a word the site keeps. Please choose another."; break;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                message.Text = "Couldn't reach the requests service: " + ex.Message;
            }
            finally { busy = false; Refresh(); }
        }

        code.TextChanged += (_, _) => Refresh();
        // Sets the buttons to match the starting text before any typing.
        Refresh();
        // The code is trimmed before sending, so it matches what Refresh counted.
        use.Click += async (_, _) => { if (use.IsEnabled) { await Apply(() => requests.ChooseCodeAsync((code.Text ?? "").Trim())); } };
        // ReplaceQrCodeAsync gives no result, so finishing without an exception counts as Ok.
        random.Click += async (_, _) => await Apply(async () =>
        {
            await requests.ReplaceQrCodeAsync();
            return ChooseCodeResult.Ok;
        });
        cancel.Click += (_, _) => dialog.Close(false);

        // Selecting all lets the first key typed replace the current code.
        dialog.Opened += (_, _) => { code.Focus(); code.SelectAll(); };
        return await dialog.ShowDialog<bool>(host);
    }

    // A code box that keeps its letters in capitals as they are typed.
    internal static TextBox CodeBox(string text, int maxLength)
    {
        // The starting text is put into capitals as well.
        var box = new TextBox { Text = text.ToUpperInvariant(), MaxLength = maxLength };
        box.TextChanged += (_, _) =>
        {
            var upper = box.Text;
            // Text is only rewritten when it would change. Setting Text raises TextChanged again,
            // but on that pass the text is already in capitals, so it stops there.
            if (upper != null && upper != upper.ToUpperInvariant())
            {
                // Replacing Text moves the caret, so its old position is saved and put back.
                var caret = box.CaretIndex;
                box.Text = upper.ToUpperInvariant();
                box.CaretIndex = caret;
            }
        };
        return box;
    }

    internal static Grid CodeRow(TextBox code)
    {
        // The label column takes only the width it needs, and the box fills the rest.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 6 };
        Look.Put(grid, new TextBlock { Text = "Code:", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center }, 0, 0, 1);
        Look.Put(grid, code, 0, 1, 1);
        return grid;
    }
}
