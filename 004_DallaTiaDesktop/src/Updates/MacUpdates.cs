using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Microsoft.Extensions.Configuration;

namespace DallaTia.Desktop.Updates;

/// <summary>Updates on a Mac: reads the version file at the configured address and, when there is a
/// newer version, opens the web site's downloads page in the browser for the user to install it.</summary>
public sealed class MacUpdates : IAppUpdates
{
    /// <summary>The web site's downloads page, opened to get an update.</summary>
    private static readonly Uri DownloadsPage = new("https://www.karaoke-app.example/downloads");

    /// <summary>
    /// One shared client for every check, so repeated checks reuse connections rather than opening
    /// new sockets.
    /// </summary>
    private static readonly HttpClient s_http = MakeClient();

    private IConfiguration _configuration;

    public MacUpdates(IConfiguration configuration) => _configuration = configuration;

    public bool CanCheck => true;

    /// <summary>Reads the version file and says what it says, because "not found" means this build is
    /// current, while a network error cannot, and is reported as a failed check rather than hidden.</summary>
    public async Task<UpdateFound> CheckQuietlyAsync()
    {
        // Without a readable current version or a configured address nothing can be compared, so
        // this counts as a failed check rather than as up to date.
        if (!TryParseVersion(AboutWindow.Version, out var current)
            || _configuration["Updates:MacUrl"]?.Length is not > 0)
            return new UpdateFound(UpdateStatus.Failed);
        var url = _configuration["Updates:MacUrl"]!;

        try
        {
            using var response = await s_http.GetAsync(url);
            // A missing version file is taken to mean nothing newer has been published.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new UpdateFound(UpdateStatus.UpToDate);
            if (!response.IsSuccessStatusCode) return new UpdateFound(UpdateStatus.Failed);

            var values = ReadValues(await response.Content.ReadAsStringAsync());
            // A file without a readable ProductVersion is treated as a failure, not as up to date.
            if (!values.TryGetValue("ProductVersion", out var productVersion)
                || !TryParseVersion(productVersion, out var latest))
                return new UpdateFound(UpdateStatus.Failed);
            return latest <= current
                ? new UpdateFound(UpdateStatus.UpToDate, productVersion)
                : new UpdateFound(UpdateStatus.Available, productVersion, values.GetValueOrDefault("Description"), DownloadsPage);
        }
        catch (Exception exception)
            when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return new UpdateFound(UpdateStatus.Failed);
        }
    }

    public string OfferText(UpdateFound found)
        => $"A new version of DallaTia is available ({found.Version})."
           + (found.Description is { Length: > 0 } description ? "\n\n" + description : "")
           + "\n\nDownload it now? The DallaTia Downloads page opens in your web browser: download DallaTia for Mac, "
           + "open it and drag DallaTia onto Applications, replacing this one. You can also update later from the "
           + "Licence tab in Settings.";

    public async Task GetAsync(Control owner, UpdateFound found)
    {
        var top = TopLevel.GetTopLevel(owner);
        // With no top-level window or a refused launch, the address is shown so the user can open
        // it by hand.
        if (top is null || !await top.Launcher.LaunchUriAsync(found.Download ?? DownloadsPage))
            await Dialogs.ShowAsync(owner, $"The download couldn't be opened. It's on {DownloadsPage}", "DallaTia Update");
    }

    public async Task CheckNowAsync(Control owner)
    {
        var found = await CheckQuietlyAsync();
        switch (found.Status)
        {
            case UpdateStatus.Available:
                if (await Dialogs.AskAsync(owner, OfferText(found), "Check for Updates")) await GetAsync(owner, found);
                break;
            case UpdateStatus.UpToDate:
                await Dialogs.ShowAsync(owner, $"This is the latest version of DallaTia ({AboutWindow.Version}).", "Check for Updates");
                break;
            default:
                await Dialogs.ShowAsync(owner, "Couldn't reach the DallaTia web site. Check this Mac is online and try again.", "Check for Updates");
                break;
        }
    }

    private static HttpClient MakeClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // An unreadable current version still gives a valid header, using "0".
        http.DefaultRequestHeaders.UserAgent.ParseAdd($"DallaTia-Mac/{(TryParseVersion(AboutWindow.Version, out var version) ? version.ToString() : "0")}");
        return http;
    }

    /// <summary>Parses a version with all four parts, ignoring surrounding white space; null or
    /// unreadable text gives false.</summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        if (!Version.TryParse(text?.Trim(), out var parsed))
        {
            version = new Version();
            return false;
        }
        // Build and Revision are -1 when the text leaves them out, which the four-part constructor
        // refuses, so any negative comes down to 0
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        return true;
    }

    /// <summary>Reads the lines of the form name=value, ignoring case in the names; where a name
    /// appears more than once, the first value is kept.</summary>
    private static Dictionary<string, string> ReadValues(string text)
        => text.Split('\n')
            .Select(line => line.Split('=', 2))
            .Where(parts => parts.Length == 2)
            .GroupBy(parts => parts[0].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First()[1].Trim(), StringComparer.OrdinalIgnoreCase);
}
