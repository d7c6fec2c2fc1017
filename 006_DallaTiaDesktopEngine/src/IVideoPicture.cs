using Avalonia.Controls;

namespace DallaTia.Desktop.Engine;

/// <summary>A song video's picture, played silent beside its sound; times are in seconds, rates 1.0 at the
/// video's own speed.</summary>
public interface IVideoPicture
{
    Control CreateView();
    void SetKeepsShape(bool keepsShape);
    /// <summary>Opens and plays a video; the problem in words, or null.</summary>
    string? Open(string filePath, double seconds, double rate);
    double? PositionSeconds { get; }
    void Play(double rate);
    void Pause();
    void Seek(double seconds);
    void Close();
}
