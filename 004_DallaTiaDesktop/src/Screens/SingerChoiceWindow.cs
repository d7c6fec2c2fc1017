using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

using DallaTia.Models;
using DallaTia.Rotation;

namespace DallaTia.Desktop.Screens;

// Who is singing, and (when a song is being added) in which key. The picker lists the rotation. Below it, under
// "Saved singers", come the saved singers who aren't in the rotation, and picking one of those adds them to it. A key
// change for the singer comes last. With no song, this adds a singer to the rotation and nothing more. There is then no
// key change and only the saved singers are listed. "Or a new singer" is still there for somebody never saved before.
public static class SingerChoiceWindow
{
    // What the dialog hands back. At most one of Performer and SavedSinger is set. NewSingerName is the typed name, and
    // is only filled in when nothing in the list was picked. OneOff puts the typed name on the rotation without saving
    // it, and is only ever on when nothing in the list was picked. KeyChange is the singer's key change.
    public sealed record Choice(Performer? Performer, RotationService.SavedSinger? SavedSinger, string NewSingerName,
                                bool OneOff, int KeyChange);

    public static async Task<Choice?> AskAsync(Control owner, CatalogSong? song, IReadOnlyList<Performer> performers,
                                               IReadOnlyList<RotationService.SavedSinger> saved, Performer? selected)
    {
        // With no window to own the dialog, nothing is asked and null comes back as if cancelled.
        Window? parent = Dialogs.OwnerOf(owner);
        if (parent == null) return null;

        // Without a song there is nobody from the rotation to offer: they are already in it.
        IReadOnlyList<Performer> inList = song != null ? performers : Array.Empty<Performer>();
        // Performers without a SingerId are never counted here, so a saved singer is only hidden
        // when their Id is in the rotation.
        HashSet<int> inRotation = performers.Where(p => p.SingerId.HasValue).Select(p => p.SingerId!.Value).ToHashSet();
        List<RotationService.SavedSinger> notIn = saved.Where(s => !inRotation.Contains(s.Id)).ToList();

        TextBox find = new() { MaxLength = 200 };
        ListBox list = new()
        {
            Height = 24 * Math.Clamp(inList.Count + notIn.Count + (notIn.Count > 0 ? 2 : 0), 6, 16),
        };
        TextBox newName = new() { MaxLength = 200 };
        CheckBox oneOff = new()
        {
            Content = "One-off (not saved)",
            IsEnabled = false,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
        ToolTip.SetTip(oneOff, "One-off singer: add them to the rotation without saving them to Singers");
        (Grid keyRow, Slider key) = KeyRow.Make();
        Button add = new() { Content = song == null ? "Add to Rotation" : "Add", IsDefault = true, MinWidth = 80 };
        Button cancel = new() { Content = "Cancel", IsCancel = true, MinWidth = 80 };

        Line? Picked() => (list.SelectedItem as ListBoxItem)?.Tag as Line;

        // Add is only there when somebody is picked or a name is typed, and one-off only when a name is typed.
        void Refresh()
        {
            bool typed = (newName.Text ?? "").Trim().Length > 0;
            oneOff.IsEnabled = typed;
            // The non-short-circuit | evaluates both sides, but the result is the same as with ||.
            add.IsEnabled = Picked() != null | typed;
        }

        // Refills the list from the filter, keeping the pick (or whatever was picked before) highlighted, or else the
        // first name that matches the filter.
        void Fill(Performer? pick)
        {
            Line? picked = Picked();
            string text = (find.Text ?? "").Trim();
            bool grouped = notIn.Count > 0;
            // Rows are indented under headings only when the list is grouped.
            Thickness indent = new(grouped ? 24 : 8, 2, 8, 2);

            bool Matches(string name) => name.Contains(text, StringComparison.CurrentCultureIgnoreCase);

            List<ListBoxItem> items = new();
            List<Performer> rotation = inList.Where(p => Matches(p.SingerName)).ToList();
            List<RotationService.SavedSinger> others = notIn.Where(s => Matches(s.Name)).ToList();

            // The rotation heading is shown only when the list is grouped. Without saved singers
            // to set them apart, the rotation rows stand alone.
            if (grouped && rotation.Count > 0) items.Add(Heading("In the rotation"));
            items.AddRange(rotation.Select(p => new ListBoxItem { Content = p.SingerName, Tag = new Line(p), Padding = indent }));
            if (others.Count > 0) items.Add(Heading("Saved singers"));
            items.AddRange(others.Select(s => new ListBoxItem { Content = s.Name, Tag = new Line(Saved: s), Padding = indent }));
            list.ItemsSource = items;

            // A pick passed in is matched by reference among the rotation rows. Otherwise the
            // earlier highlight is matched on both fields, since a row holds either a performer or
            // a saved singer.
            ListBoxItem? found = pick != null
                ? items.Find(i => ReferenceEquals((i.Tag as Line)?.Performer, pick))
                : picked != null
                    ? items.Find(i => i.Tag is Line l && ReferenceEquals(l.Performer, picked.Performer) && l.Saved == picked.Saved)
                    : null;
            // With a filter typed and nothing kept, the first row carrying a Line is highlighted,
            // which skips the headings because their Tag is null.
            if (found == null && text.Length > 0)
                found = items.Find(i => i.Tag is Line);

            list.SelectedItem = found;
            Refresh();
        }

        // The list first shows the given performer, or else the first in the rotation. With no
        // song, inList is empty and nothing is highlighted.
        Fill(selected ?? inList.FirstOrDefault());
        // Each keystroke in the filter passes null, so the earlier highlight is kept when it still
        // matches.
        find.TextChanged += (_, _) => Fill(null);
        list.SelectionChanged += (_, _) =>
        {
            // Picking a row clears the typed name, and typing a name clears the pick below, so at
            // most one of them is ever in force. This is what the Choice record relies on.
            if (Picked() != null) newName.Text = "";
            Refresh();
        };
        newName.TextChanged += (_, _) =>
        {
            // Clearing the selection raises SelectionChanged, but Picked() is then null, so the
            // typed name survives.
            if ((newName.Text ?? "").Trim().Length > 0) list.SelectedItem = null;
            Refresh();
        };

        StackPanel panel = new() { Spacing = 8, MinWidth = 420 };
        panel.Children.Add(new TextBlock
        {
            Text = song == null ? "Add a singer to the rotation, with no songs yet." : SongHeading(song),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 600,
        });
        // The filter is only offered when there are saved singers outside the rotation.
        if (notIn.Count > 0) panel.Children.Add(LabelledRow("Find a singer", find));
        panel.Children.Add(list);
        panel.Children.Add(NewSingerRow(newName, oneOff));
        if (song != null) panel.Children.Add(keyRow);

        Window dialog = Dialogs.Make(song == null ? "Add Singer" : "Add Song", panel, new[] { add, cancel });
        add.Click += (_, _) =>
        {
            // Enter reaches Add through IsDefault even while it is disabled, so the click checks
            // IsEnabled before closing.
            if (add.IsEnabled) dialog.Close(true);
        };
        cancel.Click += (_, _) => dialog.Close(false);
        list.DoubleTapped += (_, _) =>
        {
            if (Picked() != null) dialog.Close(true);
        };
        GoDownToList(find, list);
        dialog.Opened += (_, _) =>
        {
            // Focus goes to the name box when there is nobody to pick, to the filter when it is
            // shown, and otherwise to the list.
            if (list.ItemCount == 0) newName.Focus();
            else if (notIn.Count > 0) find.Focus();
            else list.Focus();
        };

        if (!await dialog.ShowDialog<bool>(parent)) return null;

        Line? line = Picked();
        // The typed name and the one-off flag are only used when nothing is picked, even if the
        // box still holds text.
        return new Choice(line?.Performer, line?.Saved, line == null ? (newName.Text ?? "").Trim() : "",
                          line == null && oneOff.IsChecked == true, KeyRow.Value(key));
    }

    private sealed record Line(Performer? Performer = null, RotationService.SavedSinger? Saved = null);

    // A heading row in the picker: being disabled stops it being picked (and the arrow keys visiting it).
    private static ListBoxItem Heading(string text) => new()
    {
        Content = text,
        IsEnabled = false,
        Focusable = false,
        FontWeight = FontWeight.Bold,
        Padding = new Thickness(8, 4, 8, 2),
    };

    // The song's name and then its artist, joined by " - ", and just the name when there is no artist.
    internal static string SongHeading(CatalogSong song) => song.ArtistName.Length > 0 ? $"{song.SongName} - {song.ArtistName}" : song.SongName;

    internal static Grid LabelledRow(string label, Control box)
    {
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };
        Look.Put(row, new TextBlock { Text = label, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                 0, 0, 1);
        Look.Put(row, box, 0, 1, 1);
        return row;
    }

    // "Or a new singer": somebody never saved before. "One-off (not saved)" sits in this row beside the name it
    // applies to.
    internal static Grid NewSingerRow(TextBox newName, CheckBox oneOff)
    {
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
        Look.Put(row, new TextBlock { Text = "Or a new singer", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center },
                 0, 0, 1);
        Look.Put(row, newName, 0, 1, 1);
        Look.Put(row, oneOff, 0, 2, 1);
        return row;
    }

    // Down from the filter box into the list. When nothing is highlighted, the first name is highlighted on the way, so
    // that Enter then picks somebody.
    internal static void GoDownToList(TextBox find, ListBox list) =>
        find.KeyDown += (_, e) =>
        {
            // Only the Down key is taken over, and only when the list has rows. Any other key
            // reaches the filter box as usual.
            if (e.Key != Avalonia.Input.Key.Down || list.ItemCount == 0) return;
            // Disabled heading rows are passed over, so the first highlighted row is always a
            // name.
            if (list.SelectedItem == null)
                list.SelectedItem = list.Items.OfType<object>()
                                        .FirstOrDefault(i => i is not ListBoxItem { IsEnabled: false });

            list.Focus();
            e.Handled = true;
        };
}
