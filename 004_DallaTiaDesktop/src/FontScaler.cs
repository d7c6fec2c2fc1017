using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DallaTia.Desktop.Player;
using DallaTia.Settings;

namespace DallaTia.Desktop;

/// <summary>
/// Scales the whole desktop UI from <c>FontSize</c> alone, with the font size as
/// the base: 9 is the designed size. Every window takes the scaled font, and
/// everything under it inherits that unless it holds a size of its own.
/// <para>
/// Only controls holding their own size are scaled by hand.
/// <list type="bullet">
/// <item><description>A font size, width or minimum width set on the control itself.</description></item>
/// <item><description>A <c>DataGrid</c>'s row height and its pixel column widths. Columns marked with <see cref="GrowsLess"/> follow the font half as far.</description></item>
/// <item><description>A <c>Grid</c>'s pixel column widths and minimum widths, and star columns marked with <see cref="GrowsWithFont"/>.</description></item>
/// </list>
/// A control marked with <see cref="LeaveAlone"/> stays at its own size, as do
/// the lyrics window and pop-ups with everything under them.
/// </para>
/// <para>
/// The originals are captured the first time a control is scaled and the scale
/// is applied from them on every pass, so repeated resizes never compound.
/// </para>
/// </summary>
public sealed class FontScaler
{
    /// <summary>
    /// The designed window font at scale 1; at 18pt the scale is 2, so windows get 28.
    /// </summary>
    private const double WindowFontSize = 14;

    private readonly UserSettingsStore _settings;
    /// <summary>
    /// NaN in any slot means that size was not set on the control and is never written.
    /// </summary>
    private readonly ConditionalWeakTable<Control, StrongBox<(double FontSize, double RowHeight, double Width, double MinWidth)>> _originals = new();
    // Keyed by the column's own reference: a DataGridColumn has no Equals or
    // GetHashCode override, so this compares identity like ConditionalWeakTable.
    private readonly ConditionalWeakTable<DataGridColumn, StrongBox<double>> _columnWidths = new();
    // The width each column was last given, and the scale it was given at - so
    // a width that has moved since is the user's, and the column follows the
    // font from there.
    private readonly ConditionalWeakTable<DataGridColumn, StrongBox<(double Width, double Scale)>> _columnApplied = new();
    /// <summary>
    /// Each remembered column's width as designed, before any saved width was applied; saving
    /// compares against it.
    /// </summary>
    private readonly ConditionalWeakTable<DataGridColumn, StrongBox<DataGridLength>> _columnDefaults = new();
    /// <summary>
    /// Weak, so a closed list's grid can be collected; a dead entry is skipped on save but stays in
    /// the list.
    /// </summary>
    private readonly List<(WeakReference<DataGrid> Grid, string Name)> _remembered = new();
    // Columns marked with GrowsLess: they follow the font half as far.
    private static readonly ConditionalWeakTable<DataGridColumn, object> Slower = new();
    /// <summary>
    /// Grid star columns marked with GrowsWithFont.
    /// </summary>
    private static readonly ConditionalWeakTable<ColumnDefinition, object> Growing = new();
    // Controls marked with LeaveAlone, keyed by reference.
    private static readonly ConditionalWeakTable<Control, object> SizesItself = new();
    // The names under which grids keep their column widths in the user's
    // settings.
    private static readonly ConditionalWeakTable<DataGrid, string> Named = new();
    /// <summary>
    /// A Grid column's width and minimum width as first seen, so each pass scales from them.
    /// </summary>
    private readonly ConditionalWeakTable<ColumnDefinition, StrongBox<(GridLength Width, double MinWidth)>> _layoutColumns = new();
    /// <summary>
    /// The scale last pushed to open windows; ApplyIfChanged skips a settings change that leaves it
    /// unchanged.
    /// </summary>
    private double _applied = 1;

    /// <summary>
    /// Static so code with no reference to the scaler can read the scale in force.
    /// </summary>
    public static double CurrentScale { get; private set; } = 1;

    public FontScaler(UserSettingsStore settings)
    {
        _settings = settings;
        // Set before any window loads, so the first controls are sized at the saved font; the
        // first change of font size is compared with it too.
        CurrentScale = _applied = Scale;
        // Settings may change off the UI thread, so the rescale is posted to it.
        _settings.Changed += (_, _) => Dispatcher.UIThread.Post(ApplyIfChanged);
        // Every control that loads later is scaled once on arrival; open windows are rescaled by
        // ApplyIfChanged.
        Control.LoadedEvent.AddClassHandler<Control>((control, _) => ScaleOne(control, Scale), RoutingStrategies.Direct);
    }

    /// <summary>9pt is 1.0; every scaled size is multiplied by the result.</summary>
    public double Scale => ScaleFor(_settings.Settings);

    /// <summary>
    /// Clamped to 8..28, so the scale runs from about 0.89 to about 3.11; 12pt gives 1.33.
    /// </summary>
    public static double ScaleFor(UserSettings settings) => Math.Clamp(settings.FontSize, 8f, 28f) / 9f;

    /// <summary>
    /// This control stays at its own size at every font size.
    /// </summary>
    public static T LeaveAlone<T>(T control) where T : Control
    {
        SizesItself.AddOrUpdate(control, control);
        return control;
    }

    /// <summary>
    /// Names a grid whose column widths are kept in the user's settings under
    /// that name.
    /// </summary>
    public static DataGrid RememberColumns(DataGrid grid, string name)
    {
        Named.AddOrUpdate(grid, name);
        return grid;
    }

    /// <summary>
    /// Rescales every open window when the settings' font size has moved.
    /// </summary>
    private void ApplyIfChanged()
    {
        double scale = Scale;
        // Changes below a thousandth are treated as no change, as float rounding can give.
        if (Math.Abs(scale - _applied) < 0.001)
        {
            return;
        }

        _applied = scale;
        CurrentScale = scale;
        // Outside a classic desktop lifetime there are no windows to walk; the scale is still
        // recorded.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime lifetime)
        {
            return;
        }

        foreach (Window window in lifetime.Windows)
        {
            foreach (Control control in window.GetSelfAndVisualDescendants().OfType<Control>())
            {
                ScaleOne(control, scale);
            }
        }
    }

    private void ScaleOne(Control control, double scale)
    {
        // The lyrics window is presentation at a size the user chose, with its
        // own font-size control. A control marked with LeaveAlone stays at the
        // size it has, with the lyrics window.
        if (control is LyricsWindow || SizesItself.TryGetValue(control, out _)
            || control.FindAncestorOfType<LyricsWindow>() is not null)
        {
            return;
        }

        // Pop-ups are not window content: everything under one is left alone.
        if (control is PopupRoot || control.FindAncestorOfType<PopupRoot>() is not null)
        {
            return;
        }

        if (control is Window window)
        {
            // Everything under the window inherits its font.
            window.FontSize = WindowFontSize * scale;
            return;
        }

        // A grid laid out outside a template has its columns scaled once
        // layout has settled.
        if (control is Grid layout && layout.TemplatedParent is null)
        {
            // Posted at background priority, and reads Scale again when it runs rather than the
            // value passed in.
            Dispatcher.UIThread.Post(() => ScaleLayout(layout, Scale), DispatcherPriority.Background);
        }

        // Originals are captured only on first sight, so every later pass multiplies the designed
        // size and never its own result.
        if (!_originals.TryGetValue(control, out StrongBox<(double FontSize, double RowHeight, double Width, double MinWidth)>? original))
        {
            // Only a locally set font is captured; an inherited one already follows the window.
            bool hasFontSize = control.IsSet(TextElement.FontSizeProperty);
            bool hasRowHeight = control is DataGrid g && !double.IsNaN(g.RowHeight);

            // Only controls with their own size are scaled: a template part
            // follows its templated parent, so the parent's own designed size
            // stands.
            bool isSized = control.TemplatedParent is null &&
                (control.IsSet(Layoutable.WidthProperty) || control.IsSet(Layoutable.MinWidthProperty));

            // A DataGrid is taken in any case, for its columns.
            if (!hasFontSize && !hasRowHeight && !isSized && control is not DataGrid)
            {
                // A control with nothing of its own to scale is not recorded, so it is checked
                // again each time it is met.
                return;
            }

            double originalFontSize = hasFontSize ? control.GetValue(TextElement.FontSizeProperty) : double.NaN;
            original = new(
                (
                    originalFontSize,
                    control is DataGrid dataGrid && !double.IsNaN(dataGrid.RowHeight) ? dataGrid.RowHeight : double.NaN,
                    isSized && control.IsSet(Layoutable.WidthProperty) ? control.Width : double.NaN,
                    isSized && control.IsSet(Layoutable.MinWidthProperty) ? control.MinWidth : double.NaN));
            // Saved widths are restored only the first time, after the originals are taken, so a
            // restored width becomes the column's 9pt base below.
            _originals.Add(control, original);
            if (control is DataGrid restoring)
            {
                RestoreColumns(restoring);
            }
        }

        (double fontSize, double rowHeight, double width, double minWidth) = original.Value;
        // NaN marks a size the control did not set itself, so none is imposed.
        if (!double.IsNaN(fontSize))
        {
            control.SetValue(TextElement.FontSizeProperty, fontSize * scale);
        }

        if (!double.IsNaN(width))
        {
            // Rounded like minWidth, so the control keeps to whole pixels.
            control.Width = Math.Round(width * scale);
        }

        // Whole pixels, as for the width; 120 at scale 1.33 gives 160.
        if (!double.IsNaN(minWidth))
        {
            control.MinWidth = Math.Round(minWidth * scale);
        }

        if (control is DataGrid grid)
        {
            if (!double.IsNaN(rowHeight))
            {
                // Row height is rounded to whole pixels as well.
                grid.RowHeight = Math.Round(rowHeight * scale);
            }

            foreach (DataGridColumn column in grid.Columns)
            {
                ScaleColumn(column, scale);
            }
        }
    }

    /// <summary>
    /// Gives a pixel column its 9pt width times its growth; star and auto columns are left
    /// unrecorded and untouched.
    /// </summary>
    private void ScaleColumn(DataGridColumn column, double scale)
    {
        if (!_columnWidths.TryGetValue(column, out StrongBox<double>? baseWidth))
        {
            if (!column.Width.IsAbsolute)
            {
                return;
            }

            baseWidth = new(column.Width.Value);
            _columnWidths.Add(column, baseWidth);
        }

        // A drag since the last pass becomes the new base before scaling, so the user's width is
        // not overwritten.
        TakeUsersWidth(column, baseWidth);

        // A column with no pixel width of its own is left to share the grid
        // out; one with a width follows the font from it.
        double grow = Grows(column, scale);
        // A base of 100 at scale 1.5 gives 150; marked with GrowsLess it gives 125.
        double width = Math.Round(baseWidth.Value * grow);
        column.Width = new(width);
        // Records both the width and the growth used, so TakeUsersWidth can divide back by the
        // right factor.
        _columnApplied.AddOrUpdate(column, new StrongBox<(double Width, double Scale)>((width, grow)));
    }

    /// <summary>
    /// A column whose width has moved since it was last given one was sized by
    /// the user: that width, taken back to 9pt, becomes its original.
    /// </summary>
    private void TakeUsersWidth(DataGridColumn column, StrongBox<double> baseWidth)
    {
        // Only a column this class has already sized, and still in pixels, can show a user's
        // change.
        if (!_columnApplied.TryGetValue(column, out StrongBox<(double Width, double Scale)>? applied) || !column.Width.IsAbsolute)
        {
            return;
        }

        (double width, double scale) = applied.Value;
        double shown = Shown(column.Width);
        // Under half a pixel is treated as rounding, not a drag.
        if (Math.Abs(shown - width) < 0.5)
        {
            return;
        }

        // Stored at 9pt: 180 shown at growth 1.5 becomes a base of 120.
        baseWidth.Value = shown / scale;
        applied.Value = (shown, scale);
    }

    // The width on screen where the grid has measured one, the set width
    // otherwise.
    private static double Shown(DataGridLength width)
        => !double.IsNaN(width.DisplayValue) && width.DisplayValue > 0 ? width.DisplayValue : width.Value;

    /// <summary>
    /// Half the growth: scale 2 gives 1.5, scale 0.9 gives 0.95.
    /// </summary>
    private static double Grows(DataGridColumn column, double scale)
        => Slower.TryGetValue(column, out _) ? 1 + (scale - 1) / 2 : scale;

    /// <summary>
    /// Forgets the widths remembered for the grid's columns, takes their
    /// present widths as the new originals and saves.
    /// </summary>
    public void ResetColumns(DataGrid grid)
    {
        // Dropping the records makes ScaleOne take each column's current width as its new
        // original.
        foreach (DataGridColumn column in grid.Columns)
        {
            _columnWidths.Remove(column);
            _columnApplied.Remove(column);
        }

        ScaleOne(grid, Scale);
        SaveColumns();
    }

    /// <summary>
    /// Writes every remembered grid's current columns back to their window's
    /// layout and saves - columns the user left at their designed size keep
    /// nothing, so a list untouched since the last save rewrites nothing.
    /// </summary>
    public void SaveColumns()
    {
        bool changed = false;
        foreach ((WeakReference<DataGrid> reference, string name) in _remembered)
        {
            if (reference.TryGetTarget(out DataGrid? grid))
            {
                // Evaluated for every grid, so a change in any one of them leads to a save.
                changed |= StoreLayout(LayoutKey(name), LayoutOf(grid));
            }
        }

        // Nothing differs from the stored layouts, so the file is not written.
        if (!changed)
        {
            return;
        }

        try
        {
            _settings.Save();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Non-fatal: the columns keep their widths on screen.
        }
    }

    /// <summary>
    /// Gives a named list back the column widths kept in the user's settings,
    /// and remembers the grid for the save.
    /// </summary>
    private void RestoreColumns(DataGrid grid)
    {
        if (!Named.TryGetValue(grid, out string? name))
        {
            return;
        }

        // Recorded once per grid, as this runs only on the grid's first capture.
        _remembered.Add((new(grid), name));
        // Without stored widths, each column's designed width is still recorded for later
        // comparison.
        _settings.Settings.Windows.TryGetValue(LayoutKey(name), out WindowLayout? layout);
        foreach ((string key, DataGridColumn column) in Keyed(grid))
        {
            _columnDefaults.AddOrUpdate(column, new StrongBox<DataGridLength>(column.Width));
            if (layout is null)
            {
                continue;
            }

            // A star column stores its share; a pixel column its width at 9pt.
            if (column.Width.IsStar && layout.ColumnFillWeights.TryGetValue(key, out float fill) && fill > 0)
            {
                // A star share is restored only onto a column that is still a star column.
                column.Width = new DataGridLength(fill, DataGridLengthUnitType.Star);
            }
            else if (column.Width.IsAbsolute && layout.ColumnWidths.TryGetValue(key, out int width) && width > 0)
            {
                // Stored widths are at 9pt; ScaleColumn multiplies this up right after.
                column.Width = new DataGridLength(width);
            }
        }
    }

    /// <summary>
    /// The grid's columns right now: pixels for anything sized a width,
    /// shares for a divided stretch, nothing for one left at its designed
    /// size.
    /// </summary>
    private WindowLayout LayoutOf(DataGrid grid)
    {
        WindowLayout layout = new();
        foreach ((string key, DataGridColumn column) in Keyed(grid))
        {
            // A column added after restore has no designed width to compare with and is not
            // stored.
            if (!_columnDefaults.TryGetValue(column, out StrongBox<DataGridLength>? design))
            {
                continue;
            }

            DataGridLength initial = design.Value;
            if (column.Width.IsStar && initial.IsStar)
            {
                // A share equal to the designed one is not stored.
                if (Math.Abs(column.Width.Value - initial.Value) > 0.001)
                {
                    layout.ColumnFillWeights[key] = (float)column.Width.Value;
                }
            }
            else if (column.Width.IsAbsolute && initial.IsAbsolute
                && _columnWidths.TryGetValue(column, out StrongBox<double>? font9))
            {
                // Folds in a drag made since the last rescale before reading the base.
                TakeUsersWidth(column, font9);
                int width = (int)Math.Round(font9.Value);
                // Compared in whole pixels, so a width dragged back to the design stores nothing.
                if (width != (int)Math.Round(initial.Value))
                {
                    layout.ColumnWidths[key] = width;
                }
            }
        }

        return layout;
    }

    /// <summary>
    /// Folds a changed set of columns into the window's layout, returning
    /// whether anything was stored - a layout with nothing to say again is
    /// removed, so a list sized back to 9pt leaves the file clean.
    /// </summary>
    private bool StoreLayout(string key, WindowLayout layout)
    {
        // Layouts are stored beside the window layouts, under the "Desktop list: " prefix.
        Dictionary<string, WindowLayout> windows = _settings.Settings.Windows;
        windows.TryGetValue(key, out WindowLayout? existing);

        bool nothing = layout.ColumnWidths.Count == 0 && layout.ColumnFillWeights.Count == 0;
        if (nothing)
        {
            // Reports a change only when an existing entry was actually removed.
            return existing is not null && windows.Remove(key);
        }

        // An identical stored layout is left as is and reports no change.
        if (existing is not null
            && Same(existing.ColumnWidths, layout.ColumnWidths)
            && Same(existing.ColumnFillWeights, layout.ColumnFillWeights))
        {
            return false;
        }

        windows[key] = layout;
        return true;
    }

    /// <summary>
    /// Equal when both hold the same keys with equal values, in any order.
    /// </summary>
    private static bool Same<T>(Dictionary<string, T> a, Dictionary<string, T> b)
        => a.Count == b.Count && a.All(pair => b.TryGetValue(pair.Key, out T? other)
            && EqualityComparer<T>.Default.Equals(other, pair.Value));

    private static string LayoutKey(string name) => "Desktop list: " + name;

    /// <summary>
    /// A grid's columns under names that identify them across sessions - the
    /// binding path for those bound to one, the header otherwise, numbered
    /// where two would otherwise clash.
    /// </summary>
    private static IEnumerable<(string Key, DataGridColumn Column)> Keyed(DataGrid grid)
    {
        HashSet<string> used = new();
        for (int i = 0; i < grid.Columns.Count; i++)
        {
            DataGridColumn column = grid.Columns[i];
            // A binding path only for a reflection binding; otherwise a non-empty string header;
            // otherwise the column's position.
            string key = (column is DataGridBoundColumn { Binding: Avalonia.Data.ReflectionBinding { Path: { Length: > 0 } path } } ? path
                : column?.Header as string is null or "" ? null : (string)column.Header!)
                ?? $"Column {i + 1}";
            // A repeated name gets its 1-based position appended, so keys stay distinct while
            // column order is kept.
            if (!used.Add(key))
            {
                key += $" {i + 1}";
            }

            yield return (key, column!);
        }
    }

    /// <summary>
    /// Marks a column that follows the font only half as far as the rest of
    /// the table.
    /// </summary>
    public static void GrowsLess(DataGridColumn column) => Slower.AddOrUpdate(column, column);

    /// <summary>
    /// Marks a star column of a <see cref="Grid"/> whose share grows with the
    /// font.
    /// </summary>
    public static ColumnDefinition GrowsWithFont(ColumnDefinition column)
    {
        Growing.AddOrUpdate(column, column);
        return column;
    }

    private void ScaleLayout(Grid layout, double scale)
    {
        // Pixel widths and minimum widths follow the font; a star column does
        // only when marked to grow with it.
        foreach (ColumnDefinition column in layout.ColumnDefinitions)
        {
            if (!_layoutColumns.TryGetValue(column, out StrongBox<(GridLength Width, double MinWidth)>? original))
            {
                // A column with no pixel width, no GrowsWithFont mark and no minimum width is not
                // recorded.
                if ((!column.Width.IsAbsolute || column.Width.Value <= 0) && !Growing.TryGetValue(column, out _)
                    && column.MinWidth <= 0)
                {
                    continue;
                }

                original = new((column.Width, column.MinWidth));
                _layoutColumns.Add(column, original);
            }

            (GridLength width, double minWidth) = original.Value;
            if (width.IsAbsolute && width.Value > 0)
            {
                column.Width = new GridLength(Math.Round(width.Value * scale));
            }
            else if (width.IsStar && Growing.TryGetValue(column, out _))
            {
                // A marked star share grows with the font against unmarked stars, so 2* at scale
                // 1.5 becomes 3*.
                column.Width = new GridLength(width.Value * scale, GridUnitType.Star);
            }

            if (minWidth > 0)
            {
                column.MinWidth = Math.Round(minWidth * scale);
            }
        }
    }
}
