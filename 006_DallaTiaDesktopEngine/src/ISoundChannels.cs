namespace DallaTia.Desktop.Engine;

/// <summary>The channels beside the songs: two for the filler music, one for the sound effects; null
/// until the engine is up.</summary>
public interface ISoundChannels
{
    ISoundChannel? Music { get; }
    ISoundChannel? SecondMusic { get; }
    ISoundChannel? SoundEffects { get; }
    /// <summary>One of these channels played to its end.</summary>
    event Action<ISoundChannel>? SoundFinished;
}
