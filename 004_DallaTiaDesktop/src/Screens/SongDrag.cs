using DallaTia.Models;

namespace DallaTia.Desktop.Screens;

/// <summary>
/// The source of an in-app song drag.
/// </summary>
public sealed class SongDrag
{
    /// <summary>The song being dragged; null while none is.</summary>
    public CatalogSong? Song { get; set; }
}
