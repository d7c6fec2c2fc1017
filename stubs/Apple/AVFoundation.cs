// Stands in for AVFoundation from the macOS bindings: the player behind the song's pictures. No
// frame is decoded or drawn; the player keeps the time it would be at from its rate, seeks and
// pauses, so the engine's keeping of the picture with the sound runs as on a Mac.
using System.Diagnostics;
using CoreAnimation;
using CoreMedia;
using Foundation;

namespace AVFoundation;

public class AVAsset
{
    private readonly string? _path;

    private AVAsset(string? path) => _path = path;

    // A Mac answers from the file's tracks; here a file that is there counts as playable.
    public bool Playable => File.Exists(_path);

    public static AVAsset FromUrl(NSUrl url) => new(url.Path);
}

public class AVPlayerItem
{
    private AVPlayerItem(AVAsset asset) => Asset = asset;

    public AVAsset Asset { get; }

    public static AVPlayerItem FromAsset(AVAsset asset) => new(asset);
}

public class AVPlayer
{
    // Runs from the last change of place or rate; the time is where it was then plus what has
    // passed since, at the rate.
    private readonly Stopwatch _sinceChange = Stopwatch.StartNew();
    private double _changedAt;
    private float _rate;

    public bool Muted { get; set; }

    public bool AutomaticallyWaitsToMinimizeStalling { get; set; }

    public AVPlayerItem? CurrentItem { get; private set; }

    public float Rate
    {
        get => _rate;
        set
        {
            MarkChange(Now);
            _rate = value;
        }
    }

    public CMTime CurrentTime => CMTime.FromSeconds(Now, 1_000_000_000);

    private double Now => _changedAt + (_sinceChange.Elapsed.TotalSeconds * _rate);

    public void Pause() => Rate = 0;

    // Tolerances aside, a seek lands where it is asked to.
    public void Seek(CMTime time, CMTime toleranceBefore, CMTime toleranceAfter) => MarkChange(time.Seconds);

    // A new item starts at its beginning, at the rate the player already has.
    public void ReplaceCurrentItemWithPlayerItem(AVPlayerItem? item)
    {
        CurrentItem = item;
        MarkChange(0);
    }

    private void MarkChange(double seconds)
    {
        _changedAt = seconds;
        _sinceChange.Restart();
    }
}

public class AVPlayerLayer : CALayer
{
    public AVPlayer? Player { get; set; }

    public AVLayerVideoGravity VideoGravity { get; set; }

    public static AVPlayerLayer FromPlayer(AVPlayer player) => new() { Player = player };
}

public enum AVLayerVideoGravity
{
    ResizeAspect,
    Resize,
}
