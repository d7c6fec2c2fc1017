using Avalonia.Controls;
using Avalonia.Media;
using DallaTia.Models;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// The break before a song in the queue or a set list: the Break submenu that sets it (none,
/// silence, a pause, filler music, with a length asked through <see cref="BreakLengthWindow"/>), and
/// how a break shows in a list.
/// </summary>
public static class BreakMenu
{
    /// <param name="current">The selected song's break, or null with none selected.</param>
    /// <param name="set">Saves a break on the selected song: its kind and length (null for none, or until Play).</param>
    /// <param name="fillerOffered">Whether filler music is offered, as it isn't while the host hides it.</param>
    public static MenuItem Submenu(Control owner, Func<(Break Kind, int? Ms)?> current, Func<Break, int?, Task> set, Func<bool> fillerOffered)
    {
        MenuItem Choice(string header, Break kind, Func<(Break Kind, int? Ms), Task> choose)
        {
            var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.Radio, Tag = kind };
            item.Click += async (_, _) =>
            {
                if (current() is { } now) await choose(now);
            };
            return item;
        }

        // A length is asked for silence and filler, starting from the break's own when it's of that kind.
        async Task AskLength(Break kind, (Break Kind, int? Ms) now)
        {
            var same = now.Kind == kind;
            var start = same && now.Ms is { } ms ? TimeSpan.FromMilliseconds(ms) : (TimeSpan?)null;
            if (await BreakLengthWindow.AskAsync(owner, filler: kind == Break.Filler, start, untilPlay: same && now.Ms is null) is not { } asked) return;
            await set(kind, asked.UntilPlay ? null : (int)asked.Length.TotalMilliseconds);
        }

        var filler = Choice("Filler Music...", Break.Filler, now => AskLength(Break.Filler, now));
        var choices = new[]
        {
            Choice("No Break", Break.None, _ => set(Break.None, null)),
            Choice("Silence...", Break.Silence, now => AskLength(Break.Silence, now)),
            Choice("Pause (until Play is pressed)", Break.Pause, _ => set(Break.Pause, null)),
            filler,
        };
        var menu = new MenuItem { Header = "Break Before This Song", ItemsSource = choices };
        menu.SubmenuOpened += (_, _) =>
        {
            var kind = current()?.Kind;
            foreach (var choice in choices) choice.IsChecked = Equals(choice.Tag, kind);
            filler.IsVisible = fillerOffered() || kind == Break.Filler;
        };
        return menu;
    }

    public static Geometry? Icon(Break kind) => kind switch
    {
        Break.Silence => Symbol.Stopwatch,
        Break.Pause => Symbol.Pause,
        Break.Filler => Symbol.Music,
        _ => null,
    };

    /// <summary>The length beside a break's icon; nothing for a pause or a break until Play.</summary>
    public static string ShortText(Break kind, int? ms) =>
        kind is Break.Silence or Break.Filler && ms is { } length ? Length(TimeSpan.FromMilliseconds(length)) : "";

    public static string? ToolTip(Break kind, int? ms) => kind switch
    {
        Break.Silence => $"{Length(Breaks.Length(kind, ms))} of silence before this song",
        Break.Pause => "A pause before this song, until Play is pressed",
        Break.Filler when ms is null => "Filler music before this song, until Play is pressed",
        Break.Filler => $"{Length(Breaks.Length(kind, ms))} of filler music before this song",
        _ => null,
    };

    /// <summary>"1:05", or "1:02:05" past an hour.</summary>
    public static string Length(TimeSpan length) =>
        length.ToString(length >= TimeSpan.FromHours(1) ? @"h\:mm\:ss" : @"m\:ss");
}
