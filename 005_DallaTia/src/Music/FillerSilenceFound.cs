namespace DallaTia.Music;

/// <summary>
/// The silence found in a filler track, in milliseconds.
/// </summary>
public sealed record FillerSilenceFound(int TrackId, int? StartMs, int? EndMs);
