using DallaTia.Catalog;
using DallaTia.Settings;
using Microsoft.Extensions.Logging;

namespace DallaTia.Playback;

/// <summary>
/// How much each song's volume is to be raised or lowered so that they all
/// play at the same loudness — measured once per song, then kept in the
/// catalog and remembered here.
/// </summary>
public class SongLevels
{
    public SongLevels(CatalogService catalog, UserSettingsStore settings,
                      ILogger<SongLevels> logger)
    {
        _catalog = catalog;
        _settings = settings;
        _logger = logger;
    }

    private CatalogService _catalog;
    private UserSettingsStore _settings;
    private ILogger<SongLevels> _logger;


    /// <summary>
    /// The loudness every song is levelled to, and the most the volume is
    /// moved to do that.
    /// </summary>
    public const double TargetLufs = -18.0;
    public const double MaxBoostDb = 12.0;
    public const double MaxCutDb = 12.0;

    /// <summary>Boosted no further than is needed to hit this fraction of full
    /// scale, so it never clips.</summary>
    private const double PeakCeiling = 0.95;

    /// <summary>
    /// Each song's loudness, as it's measured or loaded.
    /// </summary>
    private readonly Dictionary<string, Loudness> _measured = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The first load's task is kept, so later calls don't load again, even after a failed load.
    /// </summary>
    private Task? _loading;

    /// <summary>
    /// Load the songs' loudness from the catalog, once.
    /// </summary>
    public void Load() => _loading ??= LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // TryAdd keeps any value measured while the load was running, rather than overwriting
            // it with the catalog's value.
            foreach (var (filePath, loudness) in await _catalog.GetLoudnessAsync())
                _measured.TryAdd(filePath, loudness);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Couldn't load the songs' measured loudness");
        }
    }

    public void Measured(string filePath, Loudness loudness)
        => _measured[filePath] = loudness;

    public bool IsMeasured(string filePath) => _measured.ContainsKey(filePath);

    /// <summary>
    /// The change to make to the song's volume — none if it isn't being
    /// levelled, or hasn't been measured.
    /// </summary>
    public double GainDbFor(string filePath)
    {
        // Until loading finishes, or when the song hasn't been measured, the gain is 0.
        if (!_settings.Settings.LevellingSongVolumes
            || !_measured.TryGetValue(filePath, out Loudness loudness))
            return 0;
        return GainDb(loudness);
    }

    /// <summary>
    /// Raise the quiet ones and lower the loud ones, but never by more than
    /// 12 dB either way, and never enough to clip.
    /// </summary>
    public static double GainDb(Loudness loudness)
    {
        // The gain is the distance from the target. For example, -24 LUFS gives +6 dB, and -10
        // LUFS gives -8 dB.
        double gain = TargetLufs - loudness.Lufs;
        gain = Math.Clamp(gain, -MaxCutDb, MaxBoostDb);
        // Only boosts are limited by the peak, and a peak of 0 skips the limit. With a peak of
        // 0.5, 20·log10(0.95/0.5) ≈ 5.58, so +6 becomes +5.58. A peak above 0.95 gives a negative
        // limit, which Max turns into no boost at all.
        if (gain > 0 && loudness.Peak > 0)
            gain = Math.Min(gain, Math.Max(0, 20 * Math.Log10(PeakCeiling / loudness.Peak)));
        return gain;
    }
}
