using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;

namespace DallaTia.Desktop.Screens;

/// <summary>How long a break plays, with radio buttons saying whether it ends after a time or when
/// Play is pressed. Shows a modal window and returns what was asked, or null if it is cancelled.</summary>
public static class BreakLengthWindow
{
    /// <summary>Asks about a break of silence, or of filler music when <paramref name="filler"/> is set.
    /// <paramref name="start"/> and <paramref name="untilPlay"/> give the current timing, so the dialog
    /// opens with that break's settings rather than the defaults. Returns whether it ends when Play is
    /// pressed, and the length.</summary>
    public static async Task<(bool UntilPlay, TimeSpan Length)?> AskAsync(Control owner,
        bool filler = false, TimeSpan? start = null, bool untilPlay = false)
    {
        // Without a window to own the modal dialog nothing can be asked, and this is treated as
        // cancelled.
        var dialog = Dialogs.OwnerOf(owner);
        if (dialog == null) return null;

        // The length in whole seconds, from one second to an hour
        var seconds = new NumericUpDown
        {
            Minimum = 1, Maximum = 3600, Increment = 1, FormatString = "0", Width = 130,
            Value = start is { } at
                ? Math.Clamp((decimal)Math.Round(at.TotalSeconds), 1, 3600)
                : (filler ? 120 : 10),
        };
        var timed = new RadioButton { Content = "For", GroupName = "length", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        var tillPlay = new RadioButton
        {
            Content = "Until Play is pressed", GroupName = "length",
            IsVisible = filler, // only filler music can play until Play is pressed
        };
        // Turning off "For" disables the seconds box, since the length does not apply while
        // waiting for Play.
        timed.IsCheckedChanged += (_, _) => seconds.IsEnabled = timed.IsChecked == true;
        // Checking the other radio button in the group clears "For", which in turn disables the
        // seconds box.
        if (filler && untilPlay) tillPlay.IsChecked = true;

        var content = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { Text = filler ? "How long the filler music plays:" : "How long the silence lasts:" },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        timed,
                        seconds,
                        new TextBlock { Text = "seconds", VerticalAlignment = VerticalAlignment.Center },
                    },
                },
                tillPlay,
            },
        };

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        var prompt = Dialogs.Make(filler ? "Filler Music" : "Silence", content, ok, cancel);
        ok.Click += (_, _) => prompt.Close(true);
        cancel.Click += (_, _) => prompt.Close(false);
        prompt.Opened += (_, _) => seconds.Focus();   // digits can be typed straight in

        if (!await prompt.ShowDialog<bool>(dialog)) return null;

        // Until Play is honoured only for filler, and an emptied seconds box falls back to 10
        // seconds.
        return (filler && tillPlay.IsChecked == true, TimeSpan.FromSeconds((double)(seconds.Value ?? 10)));
    }
}
