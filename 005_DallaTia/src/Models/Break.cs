namespace DallaTia.Models;

/// <summary>A rest before or after a song. The numbers are stored, and fixed by the BreaksOnSongs migration.</summary>
public enum Break
{
    None = 0,
    /// <summary>Silence for a length of time.</summary>
    Silence = 1,
    /// <summary>Waits for the host to press Play.</summary>
    Pause = 2,
    /// <summary>Filler music, for a length of time or until Play when no length is set.</summary>
    Filler = 3,
}

public static class Breaks
{
    /// <summary>How long a break lasts by the clock; a pause, or a break with no length, has none.</summary>
    public static TimeSpan Length(Break kind, int? ms) =>
        kind is Break.Silence or Break.Filler && ms is > 0 ? TimeSpan.FromMilliseconds(ms.Value) : TimeSpan.Zero;
}

/// <summary>A song's key change, in semitones from -12 to +12.</summary>
public static class SongKey
{
    public const int Lowest = -12, Highest = 12;

    public static int Clamp(int semitones) => Math.Clamp(semitones, Lowest, Highest);

    /// <summary>"+2" or "-3"; no change shows as nothing.</summary>
    public static string Format(int semitones) => semitones == 0 ? "" : semitones.ToString("+0;-0");
}
