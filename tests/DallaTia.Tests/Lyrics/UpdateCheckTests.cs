/*
 * Tests the Mac update check against version files written into the site fixture's updates folder,
 * and the weekly check that decides whether to ask and records when it asked. Publish writes a
 * file for the site to serve, and Updates builds a MacUpdates whose configuration holds only that
 * file's address, so each check reads exactly one text. The weekly test saves the settings before
 * every run and reads them back through a fresh store, so it sees what was persisted rather than
 * what is held in memory.
 */
using Avalonia.Controls;
using DallaTia.Desktop;
using DallaTia.Desktop.Updates;
using DallaTia.Settings;
using DallaTia.Tests.Requests;
using Microsoft.Extensions.Configuration;

namespace DallaTia.Tests.Lyrics;

/// <summary>The Mac update check, reading version files the test publishes on the site stand-in.</summary>
[Collection(OnTheirOwn.Name)]
public sealed class UpdateCheckTests(SiteStandIn site) : IClassFixture<SiteStandIn>, IDisposable
{
    /// <summary>
    /// Scratch folder for this test's settings file; Dispose deletes it with everything in it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dallatia-test-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private string Publish(string name, string text)
    {
        File.WriteAllText(Path.Combine(site.UpdatesFolder, name), text);
        return name;
    }

    private MacUpdates Updates(string name) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Updates:MacUrl"] = new Uri(site.Url, "updates/" + name).ToString() })
        .Build());

    [Fact]
    public async Task A_newer_published_version_is_offered_the_same_or_none_is_up_to_date_and_an_unreadable_file_fails()
    {
        var current = Version.Parse(AboutWindow.Version);
        // One minor version above the running build, with build and revision zeroed: 2.3.x.x
        // becomes 2.4.0.0.
        var newer = new Version(current.Major, current.Minor + 1, 0, 0).ToString();

        // The keys differ in case and in spacing around the equals sign, and the description comes
        // from its own line.
        var found = await Updates(Publish("newer.txt", $"Description=Faster search\r\nproductversion = {newer}\r\n")).CheckQuietlyAsync();
        Assert.Equal((UpdateStatus.Available, newer, "Faster search"), (found.Status, found.Version, found.Description));
        Assert.Equal(UpdateStatus.UpToDate, (await Updates(Publish("same.txt", $"ProductVersion={current}")).CheckQuietlyAsync()).Status);
        // A file that was never published still reads as up to date, whereas a version that won't
        // parse fails.
        Assert.Equal(UpdateStatus.UpToDate, (await Updates("unpublished.txt").CheckQuietlyAsync()).Status);
        Assert.Equal(UpdateStatus.Failed, (await Updates(Publish("garbled.txt", "ProductVersion=soon")).CheckQuietlyAsync()).Status);
    }

    [Fact]
    public async Task The_weekly_check_asks_once_a_week_distrusts_a_future_time_and_records_no_failed_check()
    {
        var path = Path.Combine(_folder, "desktop-settings.json");
        var settings = new UserSettingsStore(path);
        // Only an update found is offered over it.
        var owner = await Ui.Run(() => new Border());
        var same = Publish("same.txt", $"ProductVersion={AboutWindow.Version}");
        var garbled = Publish("garbled.txt", "ProductVersion=soon");
        var now = DateTimeOffset.UtcNow;

        // Saves the given last-check time, runs one weekly check, then reloads the settings from
        // disk.
        async Task<DateTimeOffset?> CheckedAt(string file, DateTimeOffset? last)
        {
            settings.Settings.UpdatesCheckedAt = last;
            settings.Save();
            await new WeeklyUpdateCheck(settings, Updates(file)).RunAsync(owner);
            return new UserSettingsStore(path).Settings.UpdatesCheckedAt;
        }

        // With no earlier check, the check runs and stamps the current time.
        Assert.InRange((await CheckedAt(same, null))!.Value, now, DateTimeOffset.UtcNow);
        // Six days ago is within the week, so no check runs and the time is left as it was.
        Assert.Equal(now.AddDays(-6), await CheckedAt(same, now.AddDays(-6)));
        Assert.InRange((await CheckedAt(same, now.AddDays(-8)))!.Value, now, DateTimeOffset.UtcNow);
        // A time two days ahead is not trusted as recent, so the check runs and the time is reset
        // to now.
        Assert.InRange((await CheckedAt(same, now.AddDays(2)))!.Value, now, DateTimeOffset.UtcNow);
        // Eight days would call for a check, but the read fails, so the old time is kept.
        Assert.Equal(now.AddDays(-8), await CheckedAt(garbled, now.AddDays(-8)));
    }
}
