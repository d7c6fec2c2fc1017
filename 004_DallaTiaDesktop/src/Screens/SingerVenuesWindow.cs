using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using DallaTia.Singers;
using static DallaTia.Singers.SingerService;
using static DallaTia.Singers.VenueService;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// Which venues a singer, or several of them, sing at, in a checklist. For several the boxes open
/// greyed on any venue some of them share and ticked on any all of them do, so ticking sets them
/// all and unticking clears them all, and tapping a grey one only settles it one way; leaving a
/// mixed box as it is changes nothing. New Venue makes a venue on the spot without trawling
/// through Venues first, and without losing the tick boxes to do it.
/// </summary>
public static class SingerVenuesWindow
{
    /// <summary>Which venues to give and which to take away.</summary>
    public sealed record Changes(IReadOnlyList<int> Added, IReadOnlyList<int> Removed);

    public static async Task<Changes?> AskAsync(Control? owner, IReadOnlyList<SingerSummary> singers,
        IReadOnlyList<VenueSummary> venues, VenueService venueService)
    {
        Window? parent = Dialogs.OwnerOf(owner);
        if (parent is null)
        {
            return null;
        }

        // Each box keeps the state it opened in: true, all of them sing there; false, none of
        // them do; null, some do.
        var list = new StackPanel();
        // At is never updated after a box is added, so it stays the baseline the result is
        // compared against.
        var boxes = new List<(CheckBox Box, int VenueId, bool? At)>();

        void AddBox(int id, string name, bool? state)
        {
            var box = new CheckBox
            {
                Content = name,
                IsThreeState = state is null,
                IsChecked = state,
            };
            box.IsCheckedChanged += (_, _) =>
            {
                // Three-state, to show the mixed case. One tap settles it, one way, because a
                // box left mixed on purpose already changes nothing, so going through the
                // three-state cycle was dead steps, and a click that looked like it toggled.
                if (!box.IsThreeState)
                {
                    return;
                }

                // Turned off before setting the value, so this handler runs once more with
                // IsThreeState false and returns at once.
                box.IsThreeState = false;
                box.IsChecked = true;
            };
            boxes.Add((box, id, state));
            list.Children.Add(box);
        }

        foreach (VenueSummary venue in venues)
        {
            // For example, with three singers, a venue two of them share counts 2, which is
            // neither 0 nor 3, so its box opens mixed.
            int sing = singers.Count(s => s.VenueIds.Contains(venue.Id));
            AddBox(venue.Id, venue.Name,
                sing == 0 ? false : sing == singers.Count ? true : null);
        }

        // A name for one singer, a phrase for several; the prompt and the title add the plural
        // wording to match.
        string who = singers.Count == 1 ? singers[0].Name : "these singers";
        var add = new Button
        {
            Content = "New Venue...",
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 8, 0, 0),
        };
        var body = new StackPanel { Spacing = 6, Width = 360 };
        body.Children.Add(new TextBlock
        {
            Text = $"Tick the venues {who} sing{(singers.Count == 1 ? "s" : "")} at:",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        body.Children.Add(new Border
        {
            BorderBrush = Look.Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(6, 2),
            Child = new ScrollViewer { Content = list, Height = 220 },
        });
        body.Children.Add(add);

        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        Window dialog = Dialogs.Make(singers.Count == 1 ? singers[0].Name + "'s Venues" :
            $"Venues for {singers.Count} Singers", body, ok, cancel);
        ok.Click += (_, _) => dialog.Close(true);
        cancel.Click += (_, _) => dialog.Close(false);

        add.Click += async (_, _) =>
        {
            string? name = await Dialogs.AskNameAsync(dialog, "New Venue", "");
            if (name is null)
            {
                return;
            }

            var id = await venueService.AddAsync(name);
            // AddAsync can return the id of a venue already listed, so that box is reused rather
            // than a duplicate added.
            int at = boxes.FindIndex(b => b.VenueId == id);
            if (at < 0)
            {
                // A new box opens false, so ticking it below counts as an addition for every
                // singer.
                AddBox(id, name, false);
                at = boxes.Count - 1;
            }
            // Ticked, and now known: even a singer or half a dozen just gains it.
            boxes[at].Box.IsThreeState = false;
            boxes[at].Box.IsChecked = true;
            boxes[at].Box.BringIntoView();
        };

        if (!await dialog.ShowDialog<bool>(parent))
        {
            return null;
        }

        // A box in its opening state is left out, so a mixed box still mixed yields neither an
        // addition nor a removal. A venue ticked in the mixed state gives every singer it,
        // unticked takes it from all.
        List<int> bring(bool state) => boxes
            .Where(b => b.Box.IsChecked == state && b.At != state)
            .Select(b => b.VenueId)
            .ToList();
        return new Changes(bring(true), bring(false));
    }
}
