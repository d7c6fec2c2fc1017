using Avalonia.Controls;
using DallaTia.Playback;

namespace DallaTia.Desktop.Engine;

/// <summary>The desktop's sound engine: the songs, with their video picture, and the filler and effects
/// channels.</summary>
public interface IDesktopEngine : ISongPlayer, ISoundChannels
{
    void Initialize();
    /// <summary>The singing's volume, 0 to 100.</summary>
    int Volume { get; set; }
    bool ShowingVideo { get; }
    (TimeSpan Position, TimeSpan Length)? Progress { get; }
    void Play(NowPlaying song);
    void Pause();
    void Resume();
    void Stop(bool fadeOut = false);
    bool Seek(TimeSpan position);
    bool SetTempoChange(int tempoChange);
    Task<bool> QuietenForRestartAsync();
    (float Left, float Right) ReadOutputLevels();
    Control CreateVideoView();
    void SetVideoKeepsShape(bool keepsShape);
    event EventHandler? StateChanged;
}
