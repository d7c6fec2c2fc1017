using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using static DallaTia.Singers.VenueService;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// Editing a singer, and adding one: the name, whether they sit in the rotation or play a set
/// list through, and, in a multi-venue show, the venues they sing at.
/// </summary>
public static class EditSingerWindow
{
    /// <summary>
    /// Returns null when there is no owner window or the dialog is cancelled; otherwise the trimmed
    /// name, whether it plays through, and the venue ids to keep.
    /// </summary>
    public static async Task<Choice?> AskAsync(Control? owner, string currentName,
        bool playsThrough, bool isNew = false, IReadOnlyList<VenueSummary>? venues = null,
        IReadOnlyCollection<int>? atVenueIds = null)
    {
        Window? parent = Dialogs.OwnerOf(owner);
        if (parent is null)
        {
            // No window to sit over means no dialog at all, the same as a cancel to the caller.
            return null;
        }

        var name = new TextBox { Text = currentName, MaxLength = 200, MinWidth = 380 };
        var singer = new RadioButton
        {
            Content = "A singer: one song a turn in the rotation",
            GroupName = "kind",
            IsChecked = !playsThrough,
            Margin = new Thickness(0, 8, 0, 0),
        };
        // Both buttons share the "kind" group, so exactly one of them stays checked and the result
        // reads from this one.
        var setList = new RadioButton
        {
            Content = "A set list: the whole list plays in one turn",
            GroupName = "kind",
            IsChecked = playsThrough,
        };

        var body = new StackPanel { Spacing = 4 };
        body.Children.Add(new TextBlock { Text = "Name:" });
        body.Children.Add(name);
        body.Children.Add(singer);
        body.Children.Add(setList);

        // Venues: only a multi-venue show has more than one to pick. A set list is one step on
        // the timeline, on one machine, so there is nothing to limit it to, and the list greys
        // out.
        var ticks = new List<(CheckBox Box, int VenueId)>();
        // A null or empty venue list shows no checklist, and the result then falls back to the ids
        // passed in.
        if (venues is { Count: > 0 })
        {
            var boxes = new StackPanel();
            foreach (VenueSummary venue in venues)
            {
                var box = new CheckBox
                {
                    Content = venue.Name,
                    IsChecked = atVenueIds?.Contains(venue.Id) == true,
                };
                ticks.Add((box, venue.Id));
                boxes.Children.Add(box);
            }

            var scroller = new ScrollViewer { Content = boxes, Height = 160, IsEnabled = !playsThrough };
            // Follows the singer button only; the set-list button is in the same group, so
            // checking it unchecks this one and greys the list too.
            singer.IsCheckedChanged += (_, _) => scroller.IsEnabled = singer.IsChecked == true;

            body.Children.Add(new TextBlock { Text = "Sings at these venues:", Margin = new Thickness(0, 12, 0, 0) });
            body.Children.Add(new Border
            {
                BorderBrush = Look.Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6, 2),
                Child = scroller,
            });
        }

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };

        Window dialog = Dialogs.Make(isNew ? "New Singer or Set List" :
            playsThrough ? "Edit Set List" : "Edit Singer", body, ok, cancel);
        ok.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);
        dialog.Opened += (_, _) =>
        {
            name.Focus();
            name.SelectAll();
        };

        if (!await dialog.ShowDialog<bool>(parent))
        {
            return null;
        }

        // A scroll list, not radio buttons: a show can have a lot of venues, and picking "all"
        // should not cost a click apiece. No ticks means no venue of mine at all, so belt-and-
        // braces: keep what I came with rather than stranding them.
        var venueIds = ticks.Count > 0
            ? ticks.Where(t => t.Box.IsChecked == true).Select(t => t.VenueId).ToList()
            : (atVenueIds ?? []).ToList();
        // A null text comes back as an empty name; nothing here rejects a blank one, so the caller
        // has to.
        return new Choice(name.Text?.Trim() ?? "", setList.IsChecked == true, venueIds);
    }

    /// <summary>
    /// VenueIds is the full set to keep, not a list of changes.
    /// </summary>
    public sealed record Choice(string Name, bool PlaysThrough, IReadOnlyList<int> VenueIds);
}
