using DallaTia.Settings;

namespace DallaTia.Playback;

// The ten bands of the graphic equalizer: their frequencies in Hz, the labels they're known by,
// and the gain each one is given.
// 10-band graphic equalizer centres
public static class EqualizerBands
{
    public static readonly float[] Frequencies = [60, 170, 310, 600, 1000, 3000, 6000, 12000, 14000, 16000];

    public const float MaxGainDb = 12f;

    /// <summary>
    /// Falls back to the raw preset only if the pattern does not match; an input that reduces to
    /// empty throws on name[0].
    /// </summary>
    public static string PresetName(string preset) => preset
        .Replace("EQU_PRESET_WINAMP_", "")
        .Replace("BASS_TREBLE", "BASS_AND_TREBLE")
        .Replace('_', ' ')
        .ToLowerInvariant() is var name ? char.ToUpperInvariant(name[0]) + name[1..] : preset;

    public static string FrequencyName(float frequency) => frequency >= 1000 ? $"{frequency / 1000:0.#}k" : $"{frequency:0}";

    /// <summary>
    /// Missing stored gains become 0 dB and extra ones are ignored, so the result always has ten
    /// bands within ±12 dB.
    /// </summary>
    public static float[] GainsFrom(UserSettings settings) =>
        [.. Frequencies.Select((_, band) => band < settings.EqualizerGains.Count
            ? Math.Clamp(settings.EqualizerGains[band], -MaxGainDb, MaxGainDb)
            : 0f)];
}
