using DallaTia.Settings;

namespace DallaTia.Playback;

/// <summary>Where karaoke songs play. The desktop engine plays them; the core only reads and measures.</summary>
public interface ISongPlayer
{
    bool IsInitialized { get; }
    PlaybackState State { get; }
    NowPlaying? Current { get; }
    IReadOnlyList<AudioOutput> Outputs { get; }
    /// <summary>Null until the engine is up.</summary>
    IEqualizer? Equalizer { get; }
    bool SetKeyChange(int keyChange);
    Task<(SilenceResult Result, string? Error)> DetectSilenceAsync(string filePath);
    Task<(Loudness Result, string? Error)> MeasureLoudnessAsync(string filePath);
    event EventHandler<NowPlaying>? SongFinished;
}

public enum PlaybackState { Stopped, Playing, Paused }

public interface IEqualizer
{
    /// <summary>The named presets, each a gain for every band.</summary>
    IReadOnlyDictionary<string, float[]> Presets { get; }
    /// <summary>Puts a preset's gains into the settings.</summary>
    void UsePreset(UserSettings settings, string preset);
}
