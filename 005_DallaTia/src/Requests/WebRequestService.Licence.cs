using System.Net.Http.Json;
using Microsoft.Extensions.Logging;

namespace DallaTia.Requests;

public sealed partial class WebRequestService
{
    /// <summary>Tells the site the licence key this PC runs under, when it hasn't that key yet;
    /// a failure is only logged, and it's tried again at the next session start.</summary>
    private async Task LinkLicenceAsync(CancellationToken cancellationToken)
    {
        var key = _settings.Settings.LicenseKey;
        if (string.IsNullOrEmpty(key) || _settings.Settings.RequestsLinkedLicence == key)
        {
            return;
        }

        try
        {
            using var response = await SendAsync(HttpMethod.Post, "api/kj/licence",
                () => JsonContent.Create(new { key }, options: JsonOptions), cancellationToken);
            response.EnsureSuccessStatusCode();
            _settings.Settings.RequestsLinkedLicence = key;
            _settings.Save();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning(ex, "Couldn't tell the requests site this PC's licence");
        }
    }
}
