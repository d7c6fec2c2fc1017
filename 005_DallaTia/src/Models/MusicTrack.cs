namespace DallaTia.Models;

/// <summary>A filler music track, in the order the host set.</summary>
public class MusicTrack
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string FilePath { get; set; } = "";
    public int Position { get; set; }
    /// <summary>Where the sound starts and ends once the silence around it is skipped; null for the file's own ends.</summary>
    public int? StartMs { get; set; }
    public int? EndMs { get; set; }
    public bool SilenceChecked { get; set; }
}
