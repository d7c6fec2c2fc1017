using System.ComponentModel.DataAnnotations.Schema;

namespace DallaTia.Models;

/// <summary>A singer's place in tonight's rotation (or the queue), with the songs lined up for them.</summary>
public class Performer
{
    public int Id { get; set; }
    public string SingerName { get; set; } = "";
    public int? SingerId { get; set; }
    public Singer? Singer { get; set; }
    public int Position { get; set; }
    public bool NextUp { get; set; }
    public bool PlaysThrough { get; set; }
    public bool IsQueue { get; set; }
    /// <summary>Not stored: a singer for tonight only, never saved as a singer.</summary>
    [NotMapped]
    public bool OneOff { get; set; }
    public List<PerformerSong> Songs { get; set; } = [];
}
