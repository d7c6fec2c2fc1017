using System;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Input;

namespace DallaTia.Desktop;

/// <summary>Lets the user jump to the first matching row of a DataGrid by typing its text.</summary>
public sealed class TypeAhead
{
    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(1);

    private readonly DataGrid _grid;
    private readonly string _ignored;
    private readonly Func<object, string>[] _texts;
    private readonly StringBuilder _typed = new();
    private DateTime _lastKey = DateTime.MinValue;

    private TypeAhead(DataGrid grid, string ignoredCharacters, Func<object, string>[] texts)
    {
        _grid = grid;
        _ignored = ignoredCharacters;
        _texts = texts;
        // Tunnel routing sees the keys before the grid and its cells do, so a handled key never
        // reaches them.
        grid.AddHandler(InputElement.TextInputEvent, OnTextInput, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        grid.AddHandler(InputElement.KeyDownEvent, OnKeyDown, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    /// <summary>Attaches type-ahead search to a grid. Each function returns the text of an item that the
    /// user may search by, and the grid is searched for each of those in turn, so an item that appears
    /// in two columns, such as a song's artist and its title, has both searched. The ignored characters
    /// never start or extend a search and are left to whatever else handles them.</summary>
    public static TypeAhead Attach(DataGrid grid, string ignoredCharacters, params Func<object, string>[] texts)
        => new(grid, ignoredCharacters, texts);

    /// <summary>
    /// A search is under way only while the last key was at most one second ago and something has
    /// been typed; after that pause the next character starts afresh.
    /// </summary>
    private bool Searching => DateTime.UtcNow - _lastKey <= Pause && _typed.Length > 0;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Backspace is taken only during a search, so outside one it reaches the grid and its
        // other handlers unchanged.
        if (e.Key != Key.Back || e.KeyModifiers != KeyModifiers.None || !Searching) return;
        _typed.Length--;
        _lastKey = DateTime.UtcNow;
        e.Handled = true;
        // Deleting the last character leaves the selection where it was rather than jumping to the
        // first row.
        if (_typed.Length > 0) ChooseFirstMatch();
    }

    private void OnTextInput(object? sender, TextInputEventArgs e)
    {
        var text = e.Text;
        if (text == null || text.Length == 0) return;
        // Space only continues a search already under way; it never begins one.
        if (text.Any(c => char.IsControl(c) || _ignored.Contains(c)) ||
            (text == " " && !Searching)) return;
        // Clearing here rather than on a timer means stale text is dropped only when the next key
        // arrives.
        if (!Searching) _typed.Clear();
        _typed.Append(text);
        _lastKey = DateTime.UtcNow;
        e.Handled = true;
        ChooseFirstMatch();
    }

    private void ChooseFirstMatch()
    {
        var typed = _typed.ToString();

        // Rows whose text starts with what was typed come first, then rows where it starts a word,
        // then rows that merely contain it. The passes are tried in that order overall, so every row
        // counts as a start before any row counts as a word, across all the texts the grid was
        // attached with
        var items = _grid.ItemsSource?.Cast<object>().ToList() ?? [];
        // The item list is read once per key, and the first match in pass order wins, so a title
        // starting with the typed text beats an artist merely containing it.
        foreach (Func<string, string, bool> match in new Func<string, string, bool>[]
                 { StartsWith, StartsAWord, Contains })
        {
            foreach (var text in _texts)
            {
                foreach (var item in items)
                {
                    if (!match(text(item), typed)) continue;
                    _grid.SelectedItem = item;
                    _grid.ScrollIntoView(item, null);
                    return;
                }
            }
        }
    }

    private static bool StartsWith(string text, string typed)
        => text.StartsWith(typed, StringComparison.CurrentCultureIgnoreCase);

    private static bool Contains(string text, string typed)
        => text.Contains(typed, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Whether the text has the typed text at the start of a word: "St" matches
    /// "Storm of Light" and "The Storm" but not "crystal".</summary>
    private static bool StartsAWord(string text, string typed)
    {
        // Each later search starts one past the last hit, so every occurrence is tried; for "St"
        // in "crystal" the only hit follows a letter, so it gives false.
        for (var at = text.IndexOf(typed, StringComparison.CurrentCultureIgnoreCase);
             at >= 0;
             at = at + 1 < text.Length ? text.IndexOf(typed, at + 1, StringComparison.CurrentCultureIgnoreCase) : -1)
        {
            if (at == 0 || !char.IsLetterOrDigit(text[at - 1])) return true;
        }
        return false;
    }
}
