using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using DallaTia.Models;
using DallaTia.Requests;

namespace DallaTia.Desktop.Screens;

/// <summary>Asks which singer a request should go to, from the given choices.</summary>
public static class RequestSingerWindow
{
    /// <summary>
    /// Returns null if there is no owner window, the host cancels or the dialog is closed.
    /// Otherwise it returns the selected choice.
    /// </summary>
    public static async Task<SingerChoice?> AskAsync(Control owner, SongRequest request, IReadOnlyList<SingerChoice> choices, int selected, string note, string title)
    {
        var parent = Dialogs.OwnerOf(owner); if (parent is null) return null; // Nowhere to hang it.
        var artist = request.ArtistName.Length > 0 ? $" by {request.ArtistName}" : ""; // Only when the request names one.
        var key = request.KeyChange == 0 ? "" : $" (key {SongKey.Format(request.KeyChange)})"; // Only when the request carries one.
        var list = new ListBox { ItemsSource = choices, Height = 220, Width = 420 };
        // Out-of-range values go to the first or last entry. With no choices this is 0, nothing
        // gets selected, and OK stays inert.
        list.SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, choices.Count - 1));
        var body = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                Text($"\"{request.SongName}\"{artist}{key}, asked for by {request.SingerName.Trim()}.\n\nWhich singer should it go to?"),
                new Border { BorderBrush = Look.Line, BorderThickness = new Thickness(1), Child = list },
                Text(note, quiet: true),
            },
        };
        var ok = new Button { Content = title, IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        var dialog = Dialogs.Make(title, body, ok, cancel);
        // OK with nothing selected leaves the dialog open rather than returning an empty answer.
        ok.Click += (_, _) => { if (list.SelectedItem is not null) dialog.Close(true); };
        cancel.Click += (_, _) => dialog.Close(false);
        list.DoubleTapped += (_, _) => { if (list.SelectedItem is not null) dialog.Close(true); }; // Double-click takes the name and closes.
        dialog.Opened += (_, _) => { list.Focus(); if (list.SelectedItem is { } index) list.ScrollIntoView(index); }; // Focus the list and show the selected entry.
        // Closing the window from its title bar gives false, so it counts as a cancel.
        return await dialog.ShowDialog<bool>(parent) ? list.SelectedItem as SingerChoice : null;
    }

    /// <summary>A wrapped line of body text.</summary>
    internal static TextBlock Text(string text, bool quiet = false)
    {
        var block = new TextBlock { Text = text, MaxWidth = 420, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        // Only quiet text gets a colour of its own; a local null brush would hide the theme's.
        if (quiet) block.Foreground = Avalonia.Media.Brushes.Gray;
        return block;
    }
}
