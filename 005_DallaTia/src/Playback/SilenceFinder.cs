using DallaTia.Catalog;
using DallaTia.Models;
using DallaTia.Settings;
using Microsoft.Extensions.Logging;

namespace DallaTia.Playback;

/// <summary>
/// Finds the silence at the start and end of songs, and the loudness their
/// volume is levelled by, in the background — once per file even when it's
/// asked for more than once, and one file at a time.
/// </summary>
public class SilenceFinder
{
    public SilenceFinder(ISongPlayer playback, CatalogService catalog,
                         UserSettingsStore settings, AppEvents events,
                         SongLevels levels, ILogger<SilenceFinder> logger)
    {
        _playback = playback;
        _catalog = catalog;
        _settings = settings;
        _events = events;
        _levels = levels;
        _logger = logger;
    }

    private ISongPlayer _playback;
    private CatalogService _catalog;
    private UserSettingsStore _settings;
    private AppEvents _events;
    private SongLevels _levels;
    private ILogger<SilenceFinder> _logger;

    /// <summary>Only one file is read at a time.</summary>
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    /// <summary>Files planned or being worked on, so they aren't planned twice.</summary>
    private readonly HashSet<string> _pending = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A song's silence, as soon as it's found.
    /// </summary>
    public event EventHandler<SilenceFoundEventArgs>? SilenceFound;

    /// <summary>
    /// Passes on a song's silence found elsewhere, and tells the rotation it
    /// changed.
    /// </summary>
    public void Report(string filePath, SilenceResult silence)
    {
        SilenceFound?.Invoke(this, new SilenceFoundEventArgs(filePath, silence));
        _events.RaiseRotationChanged();
    }

    /// <summary>
    /// A song added to a list: its silence and loudness are found right there,
    /// as the settings ask.
    /// </summary>
    public async void SongAdded(string filePath)
    {
        // Silence is looked for only if the settings ask for it on adding. Files that failed
        // before are not retried here, so adding a song that failed earlier doesn't read it again.
        List<Work> work = await PlanAsync([filePath],
                                          _settings.Settings.FindSilenceWhenAdding,
                                          false);
        await RunAsync(work);
    }

    /// <summary>
    /// Find the silence in the songs and save it, trying again those that
    /// failed before. Returns how many songs will have their silence found.
    /// </summary>
    public async Task<int> FindSilenceAsync(IEnumerable<string> filePaths)
    {
        List<Work> work = await PlanAsync(filePaths, true, true);
        // This is not awaited, so the caller gets the count straight away while the files are read
        // in the background, one after another.
        _ = RunAsync(work);
        // Only songs having their silence found are counted. A song planned just for its loudness
        // is left out.
        return work.Count(w => w.Silence);
    }

    /// <summary>
    /// Files whose silence couldn't be found; not tried again until it's
    /// asked for outright.
    /// </summary>
    private readonly HashSet<string> _noResult = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same, where the loudness is the thing that couldn't be measured.
    /// </summary>
    private readonly HashSet<string> _noLoudness = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// What's to be done for these songs, looking them up in the catalog.
    /// </summary>
    private async Task<List<Work>> PlanAsync(IEnumerable<string> filePaths,
                                             bool findSilence, bool retryFailed)
    {
        bool measure = _settings.Settings.LevellingSongVolumes;
        if (!findSilence && !measure)
            return [];

        // Only earlier silence failures are forgotten here. Loudness failures stay in force for
        // the life of this object.
        if (retryFailed)
            foreach (string filePath in filePaths)
                _noResult.Remove(filePath);

        // Paths are compared ignoring case, as the sets are, so "A.mp3" and "a.mp3" count as one
        // file. Files already pending are dropped before the catalog is asked.
        List<string> wanted = filePaths
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(f => !_pending.Contains(f)
                     && ((findSilence && !_noResult.Contains(f))
                         || (measure && !_noLoudness.Contains(f)
                             && !_levels.IsMeasured(f))))
            .ToList();
        if (wanted.Count == 0)
            return [];

        Dictionary<string, CatalogSong?> songs;
        try { songs = await _catalog.FindByFilesAsync(wanted); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Couldn't look up the songs to find the silence in");
            return [];
        }

        List<Work> work = [];
        foreach (string filePath in wanted)
        {
            // Files the catalog doesn't return are skipped, and nothing is marked as failed for
            // them.
            if (!songs.TryGetValue(filePath, out CatalogSong? song))
                continue;

            // The silence is found again if either end is missing, even when the other end is
            // already saved.
            bool findingSilence = findSilence && !_noResult.Contains(filePath)
                               && (song?.LeadingSilenceEndMs is null
                                   || song.TrailingSilenceStartMs is null);
            bool levelling = measure && !_noLoudness.Contains(filePath)
                          && song!.LoudnessLufs is null;
            // Two calls can both get past the pending check while awaiting the catalog. Adding
            // here decides which one gets the file, so it is still worked on only once.
            if ((findingSilence || levelling) && _pending.Add(filePath))
                work.Add(new Work(filePath, song!, findingSilence, levelling));
        }

        return work;
    }

    private async Task RunAsync(List<Work> work)
    {
        foreach (Work song in work)
            await FindAsync(song.FilePath, song.Song, song.Silence, song.Loudness);
    }

    private async Task FindAsync(string filePath, CatalogSong song,
                                 bool findSilence, bool measure)
    {
        // The file leaves the pending set however the work ends, so a later request can plan it
        // again.
        try
        {
            // The lock is taken per file, not per batch, so files from several calls take turns
            // and one batch doesn't hold the others up.
            await _oneAtATime.WaitAsync();
            try
            {
                // For the same file, the silence is always found before the loudness is measured.
                if (findSilence)
                    await FindSilenceAsync(filePath, song);
                if (measure)
                    await MeasureAsync(filePath, song);
            }
            finally { _oneAtATime.Release(); }
        }
        finally { _pending.Remove(filePath); }
    }

    private async Task FindSilenceAsync(string filePath, CatalogSong song)
    {
        try
        {
            var probe = await _playback.DetectSilenceAsync(filePath);
            // No result counts as a failure. It is remembered so the file isn't read again until a
            // retry is asked for outright.
            if (probe.Item1 is not SilenceResult silence)
            {
                _noResult.Add(filePath);
                return;
            }
            // The result is saved before anyone is told, so listeners reading the catalog see it
            // already there.
            await _catalog.SaveSilenceAsync(song.Id, silence.LeadingSilenceEnd,
                                            silence.TrailingSilenceStart);
            SilenceFound?.Invoke(this,
                new SilenceFoundEventArgs(filePath, silence));
            _events.RaiseRotationChanged();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Couldn't find the silence in {File}", filePath);
            _noResult.Add(filePath);
        }
    }

    private async Task MeasureAsync(string filePath, CatalogSong song)
    {
        try
        {
            var probe = await _playback.MeasureLoudnessAsync(filePath);
            if (probe.Item1 is not Loudness loudness)
            {
                _noLoudness.Add(filePath);
                return;
            }
            await _catalog.SaveLoudnessAsync(song.Id, loudness);
            // The loudness is remembered here as well, so the next plan sees it as measured
            // without asking the catalog.
            _levels.Measured(filePath, loudness);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Couldn't measure the loudness of {File}", filePath);
            _noLoudness.Add(filePath);
        }
    }

    private readonly record struct Work(string FilePath, CatalogSong Song,
                                        bool Silence, bool Loudness);
}

/// <summary>
/// A song's silence as it's found.
/// </summary>
public class SilenceFoundEventArgs(string filePath, SilenceResult silence)
    : EventArgs
{
    public string FilePath { get; } = filePath;
    public SilenceResult Silence { get; } = silence;
}
