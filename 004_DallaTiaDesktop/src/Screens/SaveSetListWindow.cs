using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using static DallaTia.Singers.SingerService;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// Where to save a singer's queue as a set list: over a set list it already owns (the queue
/// replaces that list's songs), or as a new one.
/// </summary>
public static class SaveSetListWindow
{
    /// <summary>The pick: an existing set list to replace, or the name for a new one.</summary>
    public sealed record Choice(SingerSummary? SetList, string NewName);

    /// <summary>
    /// Returns null when there is no owning window or the dialog is cancelled. The Choice holds
    /// either a set list with an empty name, or a null set list with a trimmed, non-empty name.
    /// </summary>
    public static async Task<Choice?> AskAsync(Control owner, int songCount,
        IReadOnlyList<SingerSummary> setLists)
    {
        if (Dialogs.OwnerOf(owner) is not { } host) return null;

        // Height shows 4 to 14 rows at 24 each. For example, 2 set lists still get 96, and 30 get
        // 336 and scroll.
        var list = new ListBox
        {
            Height = 24 * Math.Clamp(setLists.Count, 4, 14),
            ItemsSource = setLists,
            ItemTemplate = new FuncDataTemplate<SingerSummary>((s, _) =>
                new TextBlock { Text = s == null ? "" : $"{s.Name} ({s.SongCount:N0})" })
        };
        var newName = new TextBox { MaxLength = 200 };
        var save = new Button { Content = "Save", IsDefault = true, MinWidth = 80 };
        Button cancel = new() { Content = "Cancel", IsCancel = true, MinWidth = 80 };

        // Save is enabled only when a list is picked or the name has non-blank text, so whitespace
        // alone never enables it.
        void Refresh() => save.IsEnabled = list.SelectedItem != null
                                           || (newName.Text ?? "").Trim().Length > 0;

        // Picking an existing set list clears the new name, and typing a name un-picks the
        // list, so only one of the two is ever chosen.
        list.SelectionChanged += (_, _) => { if (list.SelectedItem != null) newName.Text = ""; Refresh(); };
        newName.TextChanged += (_, _) =>
        {
            // Blank text leaves the selection alone, because clearing the name after picking a
            // list must not un-pick that list.
            if ((newName.Text ?? "").Trim().Length > 0) list.SelectedItem = null;
            Refresh();
        };
        Refresh();

        var newRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8,
                                Margin = new Thickness(0, 4, 0, 0) };
        Look.Put(newRow, new TextBlock { Text = "Or a new set list", VerticalAlignment = VerticalAlignment.Center }, 0);
        Look.Put(newRow, newName, 0, 1);

        var shell = new StackPanel { Spacing = 6, MinWidth = 380,
            Children =
            {
                new TextBlock { Text = (songCount == 1
                                    ? "The queue's 1 song"
                                    : $"The queue's {songCount:N0} songs")
                                      + ", with their keys and breaks",
                                Margin = new Thickness(0, 0, 0, 4) },
                new TextBlock { Text = "Replace a set list's songs" },
                list, newRow
            }
        };
        var dialog = Dialogs.Make("Save Queue as Set List", shell, save, cancel);
        // Enter triggers the default button even while it is disabled, so the check is repeated
        // here.
        save.Click += (_, _) => { if (save.IsEnabled) dialog.Close(true); };
        cancel.Click += (_, _) => dialog.Close(false);
        list.DoubleTapped += (_, _) => { if (list.SelectedItem != null) dialog.Close(true); };
        // Focus is posted so it runs after the window finishes opening, when the text box can take
        // focus.
        dialog.Opened += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => newName.Focus());
        if (!await dialog.ShowDialog<bool>(host)) return null;
        // The selection wins, and the name is used only when no list is picked.
        var picked = list.SelectedItem as SingerSummary;
        return new Choice(picked, picked == null ? (newName.Text ?? "").Trim() : "");
    }
}
