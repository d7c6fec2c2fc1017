namespace DallaTia.Models;

/// <summary>A place the host runs shows, and the singers who sing there.</summary>
public class Venue
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    /// <summary>The venue of tonight's show.</summary>
    public bool Tonight { get; set; }
    public List<Singer> Singers { get; set; } = [];
}
