namespace DallaTia.Models;

/// <summary>One karaoke or audio file in the catalog, with the names parsed from its file name.</summary>
public class CatalogSong
{
    public int Id { get; set; }
    public string SongName { get; set; } = "";
    public string ArtistName { get; set; } = "";
    public string? DiscName { get; set; }
    public string FilePath { get; set; } = "";
    /// <summary>The words the full-text index holds for this song.</summary>
    public string SearchText { get; set; } = "";
    /// <summary>Null until the file has been looked at.</summary>
    public bool? AudioOnly { get; set; }
    public bool Unreadable { get; set; }
    public bool NamesSwapped { get; set; }
    public bool ArtistCommaFixed { get; set; }
    public double? LoudnessLufs { get; set; }
    public double? LoudnessPeak { get; set; }
    public int? LeadingSilenceEndMs { get; set; }
    public int? TrailingSilenceStartMs { get; set; }
    public DateTime? ModifiedAt { get; set; }
}
