/*
 * Builds Avalonia views in code from a handful of shared brushes and helpers for grid placement,
 * splitters, bordered boxes and read-only tables. The brush fields are single shared instances,
 * and Divider, Box and Table all point at them. Setting a brush's Color therefore restyles every
 * view built here. Table turns (header, property path, width) tuples into text columns bound by
 * reflection and stripes rows by index.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace DallaTia.Desktop;

public static class Look
{
    // Shared singleton brushes.
    public static readonly SolidColorBrush Window = new();
    public static readonly SolidColorBrush Cell = new();
    public static readonly SolidColorBrush AlternateCell = new();
    public static readonly SolidColorBrush Line = new();
    public static readonly SolidColorBrush Chosen = new();

    // Adds a view to a grid.
    public static void Put (Grid grid, Avalonia.Controls.Control view, int row = 0, int column = 0, int columnSpan = 1)
    {
        // Row, column and span are attached properties stored on the view itself, and the grid
        // reads them when it lays out its children.
        Grid.SetRow(view, row);
        Grid.SetColumn(view, column);
        Grid.SetColumnSpan(view, columnSpan);
        ((AvaloniaList<Avalonia.Controls.Control>)grid.Children).Add(view);
    }
    
    // Creates a resizable divider between grid rows or columns.
    public static GridSplitter Divider (GridResizeDirection direction)
    {
        GridSplitter d = new() { ResizeDirection = direction, Background = Line };

        // Rows gets a bar 5 pixels high stretched across the width; any other direction, Auto
        // included, gets a bar 5 pixels wide stretched top to bottom.
        if (direction == GridResizeDirection.Rows)
        {
            d.Height = 5;
            d.HorizontalAlignment = HorizontalAlignment.Stretch;
        }
        else
        {
            d.Width = 5;
            d.VerticalAlignment = VerticalAlignment.Stretch;
        }

        return d;
    }
    
    // Wraps a view in a padded border.
    public static Border Box (Avalonia.Controls.Control content) =>
        new() { BorderBrush = Line, BorderThickness = new (1), Padding = new (12), Child = content };

    // Detects whether the event applies to a row.
    public static bool IsOnRow (RoutedEventArgs e) =>
        (e.Source as Visual)?.FindAncestorOfType<DataGridRow>(true) != null;

    // Creates column widths as star shares or pixels.
    public static DataGridLength Share (double share) => new (share, DataGridLengthUnitType.Star);
    /// <summary>
    /// Share(2) beside Share(1) gives the first column two thirds of the width left after pixel
    /// columns.
    /// </summary>
    public static DataGridLength Pixels (double pixels) => new (pixels);
    
    // Creates a read-only table view with the given columns.
    public static DataGrid Table
        (params (string header, string value, DataGridLength width)[] columns)
    {
        DataGrid table = new()
        {
            AutoGenerateColumns = false, IsReadOnly = true, SelectionMode = DataGridSelectionMode.Single,
            CanUserResizeColumns = true, CanUserReorderColumns = true, CanUserSortColumns = false,
            HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalGridLinesBrush = Line, FontSize = 13, Background = Cell, RowHeight = 24
        };
        
        // Even indexes get Cell and odd ones AlternateCell, so row 3 gets AlternateCell.
        table.LoadingRow += (_, e) => e.Row.Background = e.Row.Index % 2 == 0 ? Cell : AlternateCell;

        // The property path in value is resolved against each row item at run time, not checked at
        // compile time.
        foreach ((string header, string value, DataGridLength width) in columns)
            table.Columns.Add(new DataGridTextColumn
            {
                Header = header, Binding = new ReflectionBinding(value), Width = width, MinWidth = 30
            });

        return table;
    }
}
