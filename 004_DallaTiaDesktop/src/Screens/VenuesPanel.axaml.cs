using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using DallaTia.Singers;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// The Venues panel lists the venues and lets the user add, rename and remove them. A single click
/// selects a venue, and a double-click renames it. Every change raises
/// <see cref="AppEvents.VenuesChanged"/>. The panel refreshes on that event while it is shown.
/// </summary>
public sealed class VenuesPanel : Grid
{
    private readonly VenueService _venues;
    private readonly AppEvents _events;
    private readonly ListBox _list;
    private readonly Button _add, _rename, _remove;
    private bool _showing;

    public VenuesPanel(VenueService venues, AppEvents events)
    {
        _venues = venues;
        _events = events;
        Width = 480; HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        RowDefinitions = new RowDefinitions("Auto,Auto");
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        RowSpacing = 8; ColumnSpacing = 8;

        Look.Put(this, new TextBlock
        {
            Text = "Singers join tonight's venue when they sing there. Removing a venue keeps its singers.",
            TextWrapping = TextWrapping.Wrap,
        }, 0, 0, columnSpan: 2);
        Look.Put(this, _list = new ListBox { Height = 200 }, 1, 0);

        var buttons = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                (_add = new Button { Content = "Add...", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }),
                (_rename = new Button { Content = "Rename...", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }),
                (_remove = new Button { Content = "Remove", HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch }),
            },
        };
        Look.Put(this, buttons, 1, 1);

        _list.SelectionChanged += (_, _) => UpdateButtons();
        _list.DoubleTapped += async (_, _) => await RenameAsync();
        _add.Click += async (_, _) => await AddAsync();
        _rename.Click += async (_, _) => await RenameAsync();
        _remove.Click += async (_, _) => await RemoveAsync();
        UpdateButtons();

        // A venue change refreshes the list while it is shown, keeping the selected venue.
        events.VenuesChanged += async (_, _) => { if (_showing) await ShowVenuesAsync(Selected?.Id); };
        // On attach, the panel tries to keep the venue that was selected before it was detached.
        AttachedToVisualTree += async (_, _) => { _showing = true; await ShowVenuesAsync(Selected?.Id); };
        DetachedFromVisualTree += (_, _) => _showing = false;
    }

    private VenueService.VenueSummary? Selected => _list.SelectedItem as VenueService.VenueSummary;

    /// <summary>Fills the list. <paramref name="selectId"/> keeps that venue selected. Otherwise the
    /// first venue is selected, or nothing when the list is empty.</summary>
    private async Task ShowVenuesAsync(int? selectId = null)
    {
        List<VenueService.VenueSummary> venues;
        // A failed load reports the error and leaves the list as it was.
        try { venues = await _venues.GetVenuesAsync(); }
        catch (Exception ex) { await Dialogs.ShowAsync(this, ex.Message, "Venues"); return; }
        _list.ItemsSource = venues;
        int index = venues.FindIndex(v => v.Id == selectId);
        // If selectId is missing or not found, the first venue is selected, or nothing when the
        // list is empty.
        _list.SelectedIndex = index >= 0 ? index : venues.Count > 0 ? 0 : -1;
        UpdateButtons();
    }

    /// <summary>
    /// Rename and Remove are enabled only while a venue is selected.
    /// </summary>
    private void UpdateButtons() => _rename.IsEnabled = _remove.IsEnabled = Selected != null;

    /// <summary>Asks for a new venue's name in an empty box.</summary>
    private async Task AddAsync()
    {
        string? name = await Dialogs.AskNameAsync(this, "Add Venue", "");
        // A null name means the dialog was cancelled, so nothing is added.
        if (name == null) return;
        int id = await _venues.AddAsync(name);
        await ShowVenuesAsync(id);
        // The event is raised after this panel has refreshed, so its own reload keeps the new venue.
        _events.RaiseVenuesChanged();
    }

    /// <summary>Renames the selected venue, from the button or a double-click on the list.</summary>
    private async Task RenameAsync()
    {
        // This does nothing without a selection or when the name dialog is cancelled.
        if (Selected is not { } venue || await Dialogs.AskNameAsync(this, "Rename Venue", venue.Name) is not { } name) return;
        // A false result means the name is already taken. The list is not refreshed and no event
        // is raised.
        if (!await _venues.RenameAsync(venue.Id, name))
        {
            await Dialogs.ShowAsync(this, "There's already a venue called " + name + ".", "Rename Venue");
            return;
        }
        await ShowVenuesAsync(venue.Id);
        _events.RaiseVenuesChanged();
    }

    /// <summary>Removes the selected venue after confirmation. Its singers are kept.</summary>
    private async Task RemoveAsync()
    {
        if (Selected is not { } venue) return;
        // The count is formatted with N0, so large counts get group separators, for example
        // "1,200".
        string placed = venue.SingerCount switch
        {
            0 => "",
            1 => " Its 1 singer is kept, just no longer at it.",
            var n => $" Its {n:N0} singers are kept, just no longer at it.",
        };
        if (!await Dialogs.AskAsync(this, "Remove " + venue.Name + "?" + placed, "Remove Venue", true)) return;
        await _venues.DeleteAsync(venue.Id);
        // The removed venue is gone, so the list falls back to selecting its first entry.
        await ShowVenuesAsync();
        _events.RaiseVenuesChanged();
    }
}
