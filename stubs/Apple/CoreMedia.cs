// Stands in for CoreMedia from the macOS bindings: CMTime, a count of ticks over a time scale.
namespace CoreMedia;

public readonly struct CMTime(long value, int timescale)
{
    public static readonly CMTime Zero = new(0, 1);

    public long Value { get; } = value;

    public int TimeScale { get; } = timescale;

    // A default (invalid) time has a zero time scale, and so NaN seconds, as on a Mac.
    public double Seconds => (double)Value / TimeScale;

    public static CMTime FromSeconds(double seconds, int preferredTimeScale)
        => new((long)Math.Round(seconds * preferredTimeScale), preferredTimeScale);
}
