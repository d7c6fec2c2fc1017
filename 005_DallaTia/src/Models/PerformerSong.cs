namespace DallaTia.Models;

/// <summary>A song lined up for a performer, copied from the catalog with its key change and breaks.</summary>
public class PerformerSong
{
    public int Id { get; set; }
    public int PerformerId { get; set; }
    public Performer? Performer { get; set; }
    public int Position { get; set; }
    public string SongName { get; set; } = "";
    public string ArtistName { get; set; } = "";
    public string? DiscName { get; set; }
    public string FilePath { get; set; } = "";
    public int KeyChange { get; set; }
    public DateTime? PlayedAt { get; set; }
    public int? StartMs { get; set; }
    public int? EndMs { get; set; }
    /// <summary>In the queue, the singer who sings this song.</summary>
    public int? SingerId { get; set; }
    public Singer? Singer { get; set; }
    public string? SingerName { get; set; }
    public Break BreakBefore { get; set; }
    public int? BreakBeforeMs { get; set; }
    public Break BreakAfter { get; set; }
    public int? BreakAfterMs { get; set; }
}
