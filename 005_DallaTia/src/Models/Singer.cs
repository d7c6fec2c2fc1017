namespace DallaTia.Models;

/// <summary>A saved singer, with the songs they have sung and the venues they sing at.</summary>
public class Singer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public bool PlaysThrough { get; set; }
    /// <summary>The requests site's id for this singer; null for singers entered here.</summary>
    public string? RequestsSingerId { get; set; }
    public List<SingerHistory> History { get; set; } = [];
    public List<Venue> Venues { get; set; } = [];
}
