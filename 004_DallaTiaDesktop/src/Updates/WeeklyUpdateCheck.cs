using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using DallaTia.Settings;

namespace DallaTia.Desktop.Updates;

/// <summary>Checks for an update at most once every seven days, and silently unless one is found: a
/// failed check marks nothing, so the next start tries again.</summary>
public sealed class WeeklyUpdateCheck
{
    private static readonly TimeSpan Interval = TimeSpan.FromDays(7);

    private UserSettingsStore _settings;
    private IAppUpdates _updates;

    public WeeklyUpdateCheck(UserSettingsStore settings, IAppUpdates updates)
    {
        _settings = settings;
        _updates = updates;
    }

    public async Task RunAsync(Control owner)
    {
        if (!_updates.CanCheck) return;
        var now = DateTimeOffset.UtcNow;

        // A check within the last seven days is enough; a time in the future is not trusted
        if (_settings.Settings.UpdatesCheckedAt is { } last && last <= now && now - last < Interval) return;

        var found = await _updates.CheckQuietlyAsync();
        if (found.Status == UpdateStatus.Failed) return;          // silent, and nothing is marked

        // The time is marked before asking, so declining the offer still waits a week before
        // asking again.
        _settings.Settings.UpdatesCheckedAt = now;
        try { _settings.Save(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }

        if (found.Status == UpdateStatus.Available && await Dialogs.AskAsync(owner, _updates.OfferText(found), "DallaTia Update"))
            await _updates.GetAsync(owner, found);
    }
}
