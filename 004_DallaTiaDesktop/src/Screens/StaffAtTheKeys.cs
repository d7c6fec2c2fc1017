using DallaTia.Models;
using DallaTia.Requests;

namespace DallaTia.Desktop.Screens;

/// <summary>One row in the request panel: the request, what its disc is called, and what it matches and what adding it would do.</summary>
public sealed record RequestRow(
    SongRequest Request, string? DiscName,
    string MatchText,
    string AddText)
{
    /// <summary>
    /// The "t" pattern gives the short time in the current culture, so the text differs between
    /// machines.
    /// </summary>
    public string TimeText => Request.RequestedAt.ToString("t"); // When they asked.
    public string SingerName => Request.SingerName;
    public string SongName => Request.SongName;
    public string ArtistName => Request.ArtistName;
    public string DiscText => DiscName ?? ""; // The disc, by its name.
    /// <summary>
    /// Shows the key change in the same format the singer picker uses.
    /// </summary>
    public string KeyText => SongKey.Format(Request.KeyChange);
}

/// <summary>A singer in the window's dropdowns: the singer's id and the text shown for it.</summary>
public sealed record SingerChoice(int? SingerId, string Text)
{
    /// <summary>
    /// The list control shows each item's ToString, so this is the visible label.
    /// </summary>
    public override string ToString() => Text; // Its text, for the list to show.
}
