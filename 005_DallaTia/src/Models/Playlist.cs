namespace DallaTia.Models;

/// <summary>A named list of songs with their singers, kept apart from the catalog.</summary>
public class Playlist
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public List<PlaylistSong> Songs { get; set; } = [];
}

/// <summary>A song on a playlist, its names copied so it outlives catalog changes.</summary>
public class PlaylistSong
{
    public int Id { get; set; }
    public int PlaylistId { get; set; }
    public Playlist? Playlist { get; set; }
    public int Position { get; set; }
    public string SingerName { get; set; } = "";
    public string SongName { get; set; } = "";
    public string ArtistName { get; set; } = "";
    public string? DiscName { get; set; }
    public string FilePath { get; set; } = "";
}
