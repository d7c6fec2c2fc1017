using DallaTia.Models;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// The source of an in-app song drag.
/// </summary>
public sealed class SongDrag
{
    /// <summary>
    /// Starts unset through the null-forgiving default, so whoever creates a drag must assign Song
    /// before it is read.
    /// </summary>
    public CatalogSong Song { get; set; } = default!;
}
