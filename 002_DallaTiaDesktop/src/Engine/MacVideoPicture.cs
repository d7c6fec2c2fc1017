/*
 * Plays a song's video on one shared, muted AVPlayer, and gives each screen its own layer onto
 * that player. CreateView makes a new layer and remembers it, so SetKeepsShape can restyle every
 * layer handed out so far. Open drops any current item, loads the file, and returns a message when
 * the Mac can't play it, or null once it is loaded. Position, play, pause and seek all act on the
 * one player, so every screen shows the same frame.
 */
using AVFoundation;
using AppKit;
using CoreAnimation;
using CoreGraphics;
using CoreMedia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Foundation;

namespace DallaTia.Desktop.Engine;

/// <summary>
/// The song's pictures, played on the Mac - each screen gets its own copy of
/// them, over its own video layer, and the pictures are silent: the sound is
/// the song's own, from BASS.
/// </summary>
public sealed class MacVideoPicture : IVideoPicture
{
    /// <summary>
    /// The sound comes from BASS, so the player stays muted. It also doesn't wait to buffer, so
    /// setting Rate starts the picture at once.
    /// </summary>
    private readonly AVPlayer _player = new() { Muted = true, AutomaticallyWaitsToMinimizeStalling = false };
    private readonly List<AVPlayerLayer> _layers = [];
    private bool _keepsShape;

    /// <inheritdoc />
    public Control CreateView()
    {
        var layer = AVPlayerLayer.FromPlayer(_player);
        ShowShape(layer);
        _layers.Add(layer);
        return new MacVideoView(layer);
    }

    /// <inheritdoc />
    public void SetKeepsShape(bool keepsShape)
    {
        _keepsShape = keepsShape;
        foreach (var layer in _layers)
        {
            ShowShape(layer);
        }
    }

    /// <summary>
    /// ResizeAspect keeps the video's proportions and leaves bars. Resize stretches the video to
    /// fill the layer.
    /// </summary>
    private void ShowShape(AVPlayerLayer layer) => layer.VideoGravity = _keepsShape
        ? AVLayerVideoGravity.ResizeAspect
        : AVLayerVideoGravity.Resize;

    public string? Open(string filePath, double seconds, double rate)
    {
        Close();
        var asset = AVAsset.FromUrl(NSUrl.FromFilename(filePath));
        // Failure comes back as a message rather than an exception, so a null result means the
        // item is loaded.
        if (!asset.Playable) return "the Mac can't show its picture";
        _player.ReplaceCurrentItemWithPlayerItem(AVPlayerItem.FromAsset(asset));
        // A new item starts at zero, so a seek is only needed past the start.
        if (seconds > 0) Seek(seconds);
        _player.Rate = (float)rate;
        return null;
    }

    public double? PositionSeconds
    {
        get
        {
            if (_player.CurrentItem is null) return null;
            // CurrentTime gives NaN while the time isn't known yet, and that is reported as null.
            double position = _player.CurrentTime.Seconds;
            return double.IsNaN(position) ? null : position;
        }
    }

    public void Play(double rate) => _player.Rate = (float)rate;

    public void Pause() => _player.Pause();

    /// <summary>
    /// Negative times are clamped to zero. The timescale is 600, so 2.5 seconds becomes 1500/600.
    /// Zero tolerances ask for the exact time rather than the nearest keyframe.
    /// </summary>
    public void Seek(double seconds) => _player.Seek(
        CMTime.FromSeconds(Math.Max(0, seconds), 600), CMTime.Zero, CMTime.Zero);

    public void Close()
    {
        _player.Pause();
        _player.ReplaceCurrentItemWithPlayerItem(null);
    }
}
