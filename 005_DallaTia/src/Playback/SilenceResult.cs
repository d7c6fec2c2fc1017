/*
 * Where leading silence ends, where trailing silence starts, and total duration.
 */
namespace DallaTia.Playback;

public record SilenceResult(TimeSpan LeadingSilenceEnd, TimeSpan TrailingSilenceStart, TimeSpan Duration);
