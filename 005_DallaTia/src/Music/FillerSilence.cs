using System;
using System.Threading.Tasks;
using DallaTia.Catalog;
using DallaTia.Models;
using DallaTia.Playback;
using DallaTia.Settings;
using Microsoft.Extensions.Logging;

namespace DallaTia.Music;

/// <summary>
/// Finds the silence at each end of the filler music, once.
///
/// This runs in the background, one song at a time, whenever a filler song is added or the
/// setting changes. It finds where the audible music starts and stops in each unchecked filler
/// song, so that a cut can follow the music rather than the clock. A song that is already in the
/// catalogue with its silence measured reuses those figures. A catalogued song without them is
/// measured, and the figures are saved back to the catalogue.
/// </summary>
public sealed class FillerSilence
{
    /// <summary>
    /// Below this, a silence-ish thing at the start or the end is left out: a fraction of a second
    /// overlaps inaudibly anyway, and leaving it in does no harm.
    /// </summary>
    private const int LeastSilenceMs = 500;

    private readonly MusicLibrary _library;
    private readonly ISongPlayer _playback;
    private readonly CatalogService _catalog;
    private readonly UserSettingsStore _settings;
    private readonly ILogger<FillerSilence> _logger;

    // One at a time: a second pass started mid-way through the first would do no good.
    private bool _running;
    private bool _again;

    /// <summary>A filler song's silence turned up: to put in its row.</summary>
    public event EventHandler<FillerSilenceFound>? Found;

    /// <summary>
    /// A catalogued song's silence turned up. Raised when the song had to be looked through
    /// because its cached figures were missing, so that the row can be updated.
    /// </summary>
    public event EventHandler<SilenceFoundEventArgs>? CatalogSilenceFound;

    public FillerSilence(
        MusicLibrary library,
        ISongPlayer playback,
        CatalogService catalog,
        UserSettingsStore settings,
        ILogger<FillerSilence> logger)
    {
        _library = library;
        _playback = playback;
        _catalog = catalog;
        _settings = settings;
        _logger = logger;

        // So that a song added later - "Add files..." - is looked at too, not only the ones that
        // were there at start-up.
        library.Added += (_, _) => Start();

        // So that turning the setting back on does not wait for something to be added.
        settings.Changed += (_, _) => Start();
    }

    private readonly object _lock = new();

    public void Start()
    {
        // Nothing, if the setting is off.
        if (!_settings.Settings.MusicSkipsSilence)
            return;

        lock (_lock)
        {
            // There is one, working through the songs, and it notices the ones that arrived while
            // it did.
            if (_running)
            {
                // A second Start only leaves a flag for the running loop. It never starts a
                // parallel pass.
                _again = true;
                return;
            }

            _running = true;
        }

        // Nothing awaits this task. RunAsync catches every exception itself, so none is lost.
        _ = Task.Run(RunAsync);
    }

    /// <summary>
    /// Works through the unchecked filler songs; the same thing Start runs, just awaited.
    /// </summary>
    public async Task RunAsync()
    {
        try
        {
            do
            {
                // This is cleared before the list is fetched, so a Start that arrives during the
                // pass sets it again and causes one more pass over whatever is still unchecked.
                lock (_lock)
                    _again = false;

                // Stops if the setting is switched off while looking.
                foreach (MusicTrack track in await _library.GetUncheckedAsync())
                {
                    // Returning here skips the while check. The finally block still clears
                    // _running, so switching the setting back on starts afresh.
                    if (!_settings.Settings.MusicSkipsSilence)
                        return;

                    // Saved even when nothing was found, so that the song is counted as checked
                    // and not looked at again every time.
                    (int? start, int? end) = await FindAsync(track.FilePath);
                    await _library.SaveSilenceAsync(track.Id, start, end);
                    Found?.Invoke(this, new FillerSilenceFound(track.Id, start, end));
                }
            }
            while (_again && _settings.Settings.MusicSkipsSilence);
        }
        catch (Exception ex)
        {
            // Must not die unobserved.
            _logger.LogWarning(ex, "Couldn't find the silence in the filler songs");
        }
        finally
        {
            // This is cleared in finally, so an early return for the setting, or an exception,
            // still lets a later Start begin a new pass.
            lock (_lock)
                _running = false;
            // A Start that came after the last look at _again found _running still set and only
            // left the flag, so the pass it asked for begins here.
            if (_again)
                Start();
        }
    }

    /// <summary>
    /// Where the audible music starts and where it stops, if we can tell: a song that cannot be
    /// measured leaves both out, and an end whose silence is too short is left out too.
    /// </summary>
    private async Task<(int? Start, int? End)> FindAsync(string filePath)
    {
        try
        {
            // The song may already be in the catalogue with its silence measured; then those
            // figures are used. When the cache holds nothing, the file is looked through again.
            CatalogSong? catalogued = await _catalog.FindByFileAsync(filePath);
            // Cached figures are used when either end is present. The other end stays null, and
            // with no length passed, a cached end is kept however little silence follows it.
            if (catalogued != null && (catalogued.LeadingSilenceEndMs != null || catalogued.TrailingSilenceStartMs != null))
                return (Worth(catalogued.LeadingSilenceEndMs, fromStart: true, null), Worth(catalogued.TrailingSilenceStartMs, fromStart: false, null));

            // Only the first item of the returned tuple is used.
            SilenceResult? result = (await _playback.DetectSilenceAsync(filePath)).Item1;
            if (result == null)
                return (null, null);

            // The raw measured figures go to the catalogue before Worth filters them, so short
            // silences are stored there even though they are left out here.
            if (catalogued != null)
            {
                // The catalogued song had no silence figures yet: store the measured ones.
                await _catalog.SaveSilenceAsync(catalogued.Id, result.LeadingSilenceEnd, result.TrailingSilenceStart);

                // And let the row be updated.
                CatalogSilenceFound?.Invoke(this, new SilenceFoundEventArgs(filePath, result));
            }

            // With a 180000 ms song, a trailing start of 179700 leaves 300 ms of silence, under
            // 500, so the end is left out. A trailing start of 178000 leaves 2000 ms and is kept.
            int length = (int)result.Duration.TotalMilliseconds;
            return (
                Worth((int)result.LeadingSilenceEnd.TotalMilliseconds, fromStart: true, length),
                Worth((int)result.TrailingSilenceStart.TotalMilliseconds, fromStart: false, length));
        }
        catch (Exception ex)
        {
            // A file that cannot be decoded leaves both ends out; cutting over then behaves as it
            // did without any measurement.
            _logger.LogInformation(ex, "Couldn't find the silence in {File}", filePath);
            // RunAsync still saves this pair, so a song that cannot be decoded counts as checked
            // and is not retried.
            return (null, null);
        }
    }

    /// <summary>
    /// A song's silence at the start or the end, left out when nobody should hear about it.
    /// </summary>
    private static int? Worth(int? ms, bool fromStart, int? lengthMs)
    {
        // A null figure stays null. At the start, 300 ms is dropped and 800 ms is kept.
        if (ms is not int length)
            return null;

        // At the start this is where the audible part begins: left out when it is tiny.
        if (fromStart)
            return length < LeastSilenceMs ? null : length;

        // At the end this is where the nothing at the end begins...
        int begins = length;

        // ...so it is left out when the silence that follows it is tiny.
        if (lengthMs is int duration && duration - begins < LeastSilenceMs)
            return null;

        return begins;
    }
}
