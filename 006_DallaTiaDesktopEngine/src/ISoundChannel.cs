namespace DallaTia.Desktop.Engine;

/// <summary>One file played on the engine's output; the calls that can fail give the problem in words, or
/// null.</summary>
public interface ISoundChannel
{
    bool IsLoaded { get; }
    double? PositionMs { get; }
    double DurationMs { get; }
    string? Load(string filePath);
    string? LoadFromZip(string zipPath);
    string? Play();
    /// <summary>Plays from startMs and, when endMs is positive, finishes there.</summary>
    string? PlayRange(int startMs, int endMs);
    void Pause();
    void Resume();
    void Stop();
    string? Seek(int milliseconds);
    /// <summary>0 to 100.</summary>
    void SetVolume(float volume);
    void SlideVolume(float volume, int milliseconds);
    (float Left, float Right) ReadLevels();
}
