using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using DallaTia.Models;
using DallaTia.Singers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DallaTia.Desktop.Screens;

// The shared "save a song to a singer or a set list" dialog.
public static class SavedSingerChoiceWindow
{
    // Save one song: ask which singer or set list, and at what key, then save it there. Returns the message for the reader, or null when they backed out.
    public static async Task<string?> SaveSongAsync(Control owner, CatalogSong song, SingerService singers,
        AppEvents events, int keyChange = 0, int? exceptId = null)
    {
        // Singers and set lists at tonight's venue come first; OrderByDescending is stable, so
        // each group keeps the order the service returned.
        var choices = (await singers.GetSingersAsync()).Where(s => !exceptId.HasValue || s.Id != exceptId.Value).OrderByDescending(s => s.AtTonightsVenue).ToList();
        if(choices.Count == 0) return exceptId.HasValue ? "There are no other singers or set lists to save it to yet: create one first"
            : "There are no singers or set lists to save it to yet: create one on the Singers & Sets screen first";

        var song2 = (song.ArtistName.Length > 0) ? $"{song.SongName} - {song.ArtistName}" : song.SongName;
        if(await AskAsync(owner, song2, choices, keyChange) is not var (singer, key)) return null;
        // A result with no value means the song was already saved there, which picks the "already"
        // wording.
        var saved = (await singers.SaveSongAsync(singer.Id, song, key)).HasValue;
        // This is raised even when nothing new was saved.
        events.RaiseSingersChanged();
        return SavedMessage(song, singer, saved);
    }

    // What to say once a song is saved. The two lists say "add"/"already" differently, because a set list plays through the songs in order and is not "yours to sing".
    public static string SavedMessage(CatalogSong song, SingerService.SingerSummary singer, bool saved) =>
        (saved, singer.PlaysThrough) switch
        {
            (true, false) => $"Saved {song.SongName} to {singer.Name}'s songs",
            (true, true) => $"Saved {song.SongName} to the {singer.Name} set list",
            (false, false) => $"{song.SongName} is already one of {singer.Name}'s songs",
            (false, true) => $"{song.SongName} is already in the {singer.Name} set list",
        };

    static string SavedMessage(int saved, int alreadyThere, SingerService.SingerSummary singer)
    {
        var collected = singer.PlaysThrough ? $"the {singer.Name} set list" : $"{singer.Name}'s songs";
        // When nothing was new, the message reports only that the songs were already there,
        // leaving out any count.
        if(saved == 0) return singer.PlaysThrough ? $"Those songs are already in {collected}" : $"Those songs are already among {collected}";
        var message = (saved == 1) ? $"Saved 1 song to {collected}" : $"Saved {saved:N0} songs to {collected}";
        if(alreadyThere > 0) message += (alreadyThere == 1) ? " (1 was already there)" : $" ({alreadyThere:N0} were already there)";
        return message;
    }

    // Which of the singers and set lists? Find one by name, pick a key when one is asked for, then Save. Returns null when they backed out.
    static async Task<(SingerService.SingerSummary Singer, int Key)?> AskAsync(Control owner, string heading,
        IReadOnlyList<SingerService.SingerSummary> singers, int? keyChange)
    {
        // With no owner window the dialog cannot open, and this is treated the same as backing
        // out.
        if(Dialogs.OwnerOf(owner) is not { } window) return null;

        var find = new TextBox { MaxLength = 200 };
        // Each row is about 24 high, and the count is held between 6 and 16 rows: 3 singers give
        // 144, 30 give 384.
        var list = new ListBox { Height = 24 * Math.Clamp(singers.Count, 6, 16),
            ItemTemplate = new FuncDataTemplate<SingerService.SingerSummary>((singer, _) => new TextBlock { Text = singer?.Name }) };
        // The slider runs one octave either way, so the starting key is clamped into that range
        // first.
        var key = new Slider { Minimum = -12, Maximum = 12, Value = DallaTia.Models.SongKey.Clamp(keyChange ?? 0), TickFrequency = 1, IsSnapToTickEnabled = true };
        var keyValue = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 28, TextAlignment = TextAlignment.Right };
        int dip() => (int)Math.Round(key.Value);
        // Zero is shown as a plain "0" rather than through SongKey.Format.
        void showKey() => keyValue.Text = (dip() == 0) ? "0" : SongKey.Format(dip());
        key.ValueChanged += (_, _) => showKey();
        showKey();
        var save = new Button { Content = "Save", IsDefault = true, MinWidth = 80 };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };

        void filter()
        {
            var picked = list.SelectedItem as SingerService.SingerSummary;
            var words = (find.Text ?? "").Trim();
            var shown = singers.Where(s => s.Name.Contains(words, StringComparison.CurrentCultureIgnoreCase)).ToList();
            list.ItemsSource = shown;
            // The pick survives filtering only while it is still shown. The first match is picked
            // only while there is search text, so an empty search with no pick leaves Save
            // disabled.
            if(picked is not null && shown.Contains(picked)) list.SelectedItem = picked;
            else if(words.Length > 0 && shown.Count > 0) list.SelectedIndex = 0;
            save.IsEnabled = list.SelectedItem is not null;
        }

        find.TextChanged += (_, _) => filter();
        list.SelectionChanged += (_, _) => save.IsEnabled = list.SelectedItem is not null;
        filter();

        // A grid, not a stack, lines the key slider up under "Find a singer or set list" - a slider carries no text of its own, so it lined up with the control above its label
        var findRow = new Grid { ColumnDefinitions = new("Auto,*"), ColumnSpacing = 8 };
        Look.Put(findRow, new TextBlock { Text = "Find a singer or set list", VerticalAlignment = VerticalAlignment.Center }, 0, 0);
        Look.Put(findRow, find, 0, 1);
        var keyRow = new Grid { ColumnDefinitions = new("Auto,*,Auto"), ColumnSpacing = 8, IsVisible = keyChange is not null };
        Look.Put(keyRow, new TextBlock { Text = "Key", VerticalAlignment = VerticalAlignment.Center }, 0, 0);
        Look.Put(keyRow, key, 0, 1);
        Look.Put(keyRow, keyValue, 0, 2);
        var body = new StackPanel { Spacing = 8, MinWidth = 420, Children =
        {
            new TextBlock { Text = heading, TextWrapping = TextWrapping.Wrap, MaxWidth = 600 },
            findRow, list, keyRow
        }};

        var dialog = Dialogs.Make("Save to a Singer or Set List", body, [ save, cancel ]);
        // Enter reaches Save through IsDefault even with nothing picked, so Close(true) must only
        // follow a real choice.
        save.Click += (_, _) => { if(list.SelectedItem is not null) dialog.Close(true); };
        cancel.Click += (_, _) => dialog.Close(false);
        list.DoubleTapped += (_, _) => { if(list.SelectedItem is not null) dialog.Close(true); };
        // Down moves focus into the list. When nothing is picked, SelectedIndex is -1, so Math.Max
        // lands on the first row.
        find.KeyDown += (_, e) => { if(e.Key == Key.Down && list.ItemCount > 0) { list.SelectedIndex = Math.Max(0, list.SelectedIndex); list.Focus(); e.Handled = true; } };
        dialog.Opened += (_, _) => find.Focus();
        if(!await dialog.ShowDialog<bool>(window)) return null;
        // The key is read after the dialog closes, so the slider's last position is what gets
        // saved.
        return (list.SelectedItem is SingerService.SingerSummary singer) ? (singer, dip()) : null;
    }

    // Save several songs, each at its own key, to one singer or set list. A single song goes through SaveSongAsync, so its key can still be changed.
    public static async Task<string?> SaveSongsAsync(Control owner, IReadOnlyList<(CatalogSong Song, int KeyChange)> songs, SingerService singers,
        AppEvents events, int? exceptId = null)
    {
        // A single song is sent on before the null and empty checks so that its key row still
        // shows and its own key change becomes the starting key.
        if(songs is not null && songs.Count == 1) { var (song, keyChange) = songs[0]; return await SaveSongAsync(owner, song, singers, events, keyChange, exceptId); }
        if(songs is null || songs.Count == 0) return null;
        var choices = (await singers.GetSingersAsync()).Where(s => !exceptId.HasValue || s.Id != exceptId.Value).OrderByDescending(s => s.AtTonightsVenue).ToList();
        if(choices.Count == 0) return exceptId.HasValue ? "There are no other singers or set lists to save them to yet: create one first"
            : "There are no singers or set lists to save them to yet: create one on the Singers & Sets screen first";
        // Passing no key change hides the key row, and the slider's value is discarded, so each
        // song keeps the key it came with.
        if(await AskAsync(owner, $"{songs.Count:N0} songs, each in its own key", choices, default) is not var (singer, _)) return null;
        var saved = 0;
        // A null result from SaveSongAsync means the song was already there, so songs.Count -
        // saved counts those, e.g. 5 songs with 3 saved gives "Saved 3 songs ... (2 were already
        // there)".
        foreach(var (song, keyChange) in songs) if(await singers.SaveSongAsync(singer.Id, song, keyChange) is not null) saved++;
        events.RaiseSingersChanged();
        return SavedMessage(saved, songs.Count - saved, singer);
    }
}
