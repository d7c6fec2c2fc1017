/*
 * Holds a fixed table mapping equalizer preset names to per-band gain arrays, for callers to look
 * up by name. It is built once, when the class is first used, and nothing here computes or changes
 * it. Each band's value is read by its position in the array, so the first value is the first
 * band.
 */
namespace DallaTia.Playback;

/// <summary>
/// The gain settings — 10 bands in dB each — for Winamp's own equalizer presets,
/// keyed by the preset's Winamp name.
/// </summary>
public static class WinampEqualizerPresets
{
    /// <summary>
    /// Keys use the default string comparer, so a lookup must match a name's exact case; an unknown
    /// name makes the indexer throw KeyNotFoundException, while TryGetValue returns false. Only the
    /// dictionary is exposed as read-only: each float array is one shared instance, so a caller
    /// that writes into one changes that preset for every later lookup.
    /// </summary>
    public static IReadOnlyDictionary<string, float[]> All { get; } =
        new Dictionary<string, float[]>
        {
            ["EQU_PRESET_WINAMP_CLASSICAL"]           = [0, 0, 0, 0, 0, 0, -4.5f, -4.5f, -4.5f, -6],
            ["EQU_PRESET_WINAMP_CLUB"]                = [0, 0, 2.25f, 3.75f, 3.75f, 3.75f, 2.25f, 0, 0, 0],
            ["EQU_PRESET_WINAMP_DANCE"]               = [6, 4.5f, 1.5f, 0, 0, -3.75f, -4.5f, -4.5f, 0, 0],
            ["EQU_PRESET_WINAMP_FULL_BASS"]           = [6, 6, 6, 3.75f, 1.125f, -2.625f, -5.25f, -6.375f, -6.75f, -6.75f],
            ["EQU_PRESET_WINAMP_FULL_BASS_TREBLE"]    = [4.5f, 3.75f, 0, -4.5f, -3, 1.125f, 5.25f, 6.75f, 7.5f, 7.5f],
            ["EQU_PRESET_WINAMP_FULL_TREBLE"]         = [-6, -6, -6, -2.625f, 1.875f, 6.75f, 9.75f, 9.75f, 9.75f, 10.5f],
            ["EQU_PRESET_WINAMP_LAPTOP_SPEAKERS"]     = [3, 6.75f, 3.375f, -2.25f, -1.5f, 1.125f, 3, 6, 7.875f, 9],
            ["EQU_PRESET_WINAMP_LARGE_HALL"]          = [6.375f, 6.375f, 3.75f, 3.75f, 0, -3, -3, -3, 0, 0],
            ["EQU_PRESET_WINAMP_LIVE"]                = [-3, 0, 2.625f, 3.375f, 3.75f, 3.75f, 2.625f, 1.875f, 1.875f, 1.5f],
            ["EQU_PRESET_WINAMP_PARTY"]               = [4.5f, 4.5f, 0, 0, 0, 0, 0, 0, 4.5f, 4.5f],
            ["EQU_PRESET_WINAMP_POP"]                 = [-1.125f, 3, 4.5f, 4.875f, 3.375f, -0.75f, -1.5f, -1.5f, -1.125f, -1.125f],
            ["EQU_PRESET_WINAMP_REGGAE"]              = [0, 0, -0.375f, -3.75f, 0, 4.125f, 4.125f, 0, 0, 0],
            ["EQU_PRESET_WINAMP_ROCK"]                = [4.875f, 3, -3.375f, -4.375f, -2.25f, 2.625f, 5.625f, 6.75f, 6.75f, 6.75f],
            ["EQU_PRESET_WINAMP_SKA"]                 = [-1.5f, -3, -2.625f, -0.375f, 2.625f, 3.75f, 5.625f, 6, 6.75f, 6],
            ["EQU_PRESET_WINAMP_SOFT"]                = [3, 1.125f, -0.75f, -1.5f, -0.75f, 2.625f, 5.25f, 6, 6.75f, 7.5f],
            ["EQU_PRESET_WINAMP_SOFT_ROCK"]           = [2.625f, 2.625f, 1.5f, -0.375f, -2.625f, -3.375f, -2.25f, -0.375f, 1.875f, 5.625f],
            ["EQU_PRESET_WINAMP_TECHNO"]              = [4.875f, 3.75f, 0, -3.375f, -3, 0, 4.875f, 6, 6, 5.625f],
        };
}
