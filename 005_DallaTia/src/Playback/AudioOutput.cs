/*
 * Identifier and display name that together describe one audio output.
 */
namespace DallaTia.Playback;

public record AudioOutput(string Id, string Name);
