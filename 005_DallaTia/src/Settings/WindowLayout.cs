namespace DallaTia.Settings;

/// <summary>
/// Where one of the app's moved/resized windows was left, for the next one to
/// appear in that position at that size.
/// </summary>
public class WindowLayout
{
    /// <summary>
    /// X, Y, Width and Height are as they stood at the Dpi saved with this layout.
    /// </summary>
    public int X { get; set; }

    public int Y { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }

    /// <summary>
    /// Saved alongside the position and size, not instead of them.
    /// </summary>
    public bool Maximized { get; set; }

    /// <summary>
    /// The monitor's pixels-per-inch when this layout was saved.
    /// </summary>
    public int Dpi { get; set; }

    /// <summary>Dragged divider positions on this window, keyed by splitter name.</summary>
    public Dictionary<string, double> Splitters { get; set; } = new();

    /// <summary>Column widths on this window, keyed by column name.</summary>
    public Dictionary<string, int> ColumnWidths { get; set; } = new();

    /// <summary>Share-of-the-rest-of-the-row column widths on this window, keyed by column name.</summary>
    public Dictionary<string, float> ColumnFillWeights { get; set; } = new();
}
