using System.Net.Http;
using System.Text.Json;
using DallaTia.Settings;
using Microsoft.Extensions.Logging;

namespace DallaTia.Licensing;

/// <summary>How long an unlicensed copy of DallaTia stays fully usable.</summary>
///
/// <remarks><para>The trial runs for <see cref="Length"/> from when this machine first ran
/// unlicensed. The site can confirm where this machine stands (<see cref="CheckAsync"/>), and
/// a clock set back is not believed: the latest time seen is remembered.</para></remarks>
public sealed class TrialService
{
    public static readonly TimeSpan Length = TimeSpan.FromDays(14);

    private readonly UserSettingsStore _settings;
    private readonly LicenseService _license;
    private readonly ILogger<TrialService> _logger;

    public TrialService(UserSettingsStore settings, LicenseService license, ILogger<TrialService> logger)
    {
        _settings = settings;
        _license = license;
        _logger = logger;

        // An unlicensed box starts its clock on first run and remembers the latest time seen.
        if (!license.IsLicensed)
        {
            var now = DateTimeOffset.UtcNow;
            var settings_ = _settings.Settings;
            // The start date is set only once; later runs keep the first value, so restarting
            // never resets the trial.
            settings_.TrialStartedAt ??= now;
            // The last-seen time only moves forward, so setting the clock back does not buy time;
            // Now relies on this.
            if (!settings_.TrialLastSeenAt.HasValue || now > settings_.TrialLastSeenAt.Value)
            {
                settings_.TrialLastSeenAt = now;
            }
            Save();
        }

        // A paid licence lands on the same surface the trial prompt is bound to, and
        // ends it if it goes away again — so `Changed` here means either.
        _license.Changed += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>When the trial runs out: <see cref="Length"/> from when this machine first
    /// ran, or earlier if the site's signed answer (<see cref="TrialGrant.Read"/>) says so.</summary>
    public DateTimeOffset EndsAt
    {
        get
        {
            // If no start date is stored, as when the box was licensed at construction, the trial
            // counts from now and keeps moving until a start is recorded.
            var clock = (_settings.Settings.TrialStartedAt ?? DateTimeOffset.UtcNow) + Length;
            // The site's answer can only shorten the trial, never lengthen it past the local 14
            // days.
            return TrialGrant.Read(_settings.Settings.Trial, _license.MachineId) is { } granted && granted.EndsAt < clock
                ? granted.EndsAt
                : clock;
        }
    }

    /// <summary>0 once over.</summary>
    public TimeSpan Left
    {
        get
        {
            // Worked example: EndsAt is day 14 and the clock reads day 15, so the difference is
            // minus one day, and Left reports zero.
            var left = EndsAt - Now;
            return left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    /// <summary>Unlicensed and with no trial time left.</summary>
    public bool Ended => !_license.IsLicensed && Left == TimeSpan.Zero;

    /// <summary>Running without a licence.</summary>
    public bool OnTrial => !_license.IsLicensed;

    /// <summary>Fired when the copy becomes licensed or unlicensed under us, or the site's
    /// answer about the trial arrives — so the trial prompt can fire or clear on the spot
    /// instead of at the next restart.</summary>
    public event EventHandler? Changed;

    /// <summary>Asks the site where this machine's trial stands, when a site can be
    /// reached, and keeps its answer.</summary>
    public async Task CheckAsync()
    {
        if (_license.IsLicensed)
        {
            return;
        }

        try
        {
            var answer = await _license.CheckTrialAsync();

            // An answer that isn't signed for this machine is not kept.
            if (TrialGrant.Read(answer, _license.MachineId) is null)
            {
                _logger.LogWarning("The site's answer about the trial couldn't be read");
                return;
            }

            _settings.Settings.Trial = answer;
            Save();
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "Couldn't reach the site to check the trial");
        }
    }

    /// <summary>The trial clock's time: now, or the latest time seen if the clock has been
    /// set back behind it.</summary>
    private DateTimeOffset Now
    {
        get
        {
            var real = DateTimeOffset.UtcNow;
            var last = _settings.Settings.TrialLastSeenAt;
            // Only the remembered time is used here; it is not updated, so it moves forward only
            // when a TrialService is constructed on an unlicensed box.
            return last.HasValue && last.Value > real ? last.Value : real;
        }
    }

    /// <summary>Saves — never crashes the app over it.</summary>
    private void Save()
    {
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Couldn't save the trial");
        }
    }
}
