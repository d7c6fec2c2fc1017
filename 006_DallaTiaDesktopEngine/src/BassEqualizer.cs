using System.Collections.Generic;
using System.Linq;
using DallaTia.Playback;
using DallaTia.Settings;

namespace DallaTia.Desktop.Engine;

/// <summary>The BASS backend's equalizer presets.</summary>
public sealed class BassEqualizer : IEqualizer
{
    public IReadOnlyDictionary<string, float[]> Presets => WinampEqualizerPresets.All;

    /// <summary>Puts a preset's gains in the settings and turns the equalizer on.</summary>
    public void UsePreset(UserSettings settings, string preset)
    {
        // An unknown preset name leaves the settings unchanged.
        if (!this.Presets.TryGetValue(preset, out var gains))
        {
            return;
        }

        settings.EqualizerPreset = preset;
        // The list is a copy, so later edits to the settings don't change the shared preset table.
        settings.EqualizerGains = gains.ToList();
        settings.EqualizerOn = true;
    }
}
