namespace DallaTia.Models;

/// <summary>A song in a singer's history or set list: sung when SungAt is set.</summary>
public class SingerHistory
{
    public int Id { get; set; }
    public int SingerId { get; set; }
    public Singer? Singer { get; set; }
    public int Position { get; set; }
    public string SongName { get; set; } = "";
    public string ArtistName { get; set; } = "";
    public string? DiscName { get; set; }
    public string FilePath { get; set; } = "";
    public int KeyChange { get; set; }
    public DateTime? SungAt { get; set; }
    public Break BreakBefore { get; set; }
    public int? BreakBeforeMs { get; set; }
    public Break BreakAfter { get; set; }
    public int? BreakAfterMs { get; set; }
}
