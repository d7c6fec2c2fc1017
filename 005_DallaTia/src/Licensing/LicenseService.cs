using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DallaTia.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DallaTia.Licensing;

/// <summary>Keeps the PC's licence grant up to date with the site.</summary>
///
/// <remarks><para>The site is the one configured under <c>Licensing:SiteUrl</c>; it hands
/// back a signed grant (see <see cref="LicenseGrant"/>) for this installation.</para>
///
/// <para><b>The site being unreachable must not pull a licensed programme out from under
/// someone mid-show.</b> A grant stays usable until its own expiry — renewal simply fails
/// quietly.</para></remarks>
public sealed class LicenseService : IDisposable
{
    private readonly UserSettingsStore _settings;
    private readonly ILogger<LicenseService> _logger;
    private readonly HttpClient _http;

    // The key last sent for activation, with the product it was sent for — so freeing a
    // seat for that key names the same product.
    private (string Key, string Product)? _matched;

    public LicenseService(IConfiguration configuration, UserSettingsStore settings, IMachineIdentity machine, ILogger<LicenseService> logger)
    {
        _settings = settings;
        _logger = logger;
        _http = new HttpClient
        {
            BaseAddress = new Uri(configuration["Licensing:SiteUrl"]
                ?? throw new InvalidOperationException("Licensing:SiteUrl isn't set.")),
            Timeout = TimeSpan.FromSeconds(20),
        };

        // A seat is the INSTALLATION, not what the PC calls itself; the machine name is only
        // used when there is no installation id. Each product has its own prefix, so one PC
        // running two products holds two seats.
        MachineId = MachineIdFrom(machine.InstallationId, Environment.MachineName, AppIdentity.Current.MachineIdPrefix);
    }

    /// <summary>This installation, as the site sees it.</summary>
    public string MachineId { get; }

    private static string Product => AppIdentity.Current.LicenseProduct;

    /// <summary>This programme's own product first, then every other product whose key it
    /// also accepts (see <see cref="AppIdentity.AlsoAcceptsProducts"/>).</summary>
    private static IEnumerable<string> ProductsToTry
    {
        get
        {
            var own = Product;
            return [own, .. AppIdentity.Current.AlsoAcceptsProducts];
        }
    }

    /// <summary>The product this box is licensed FOR — the grant's own product when it is
    /// one this programme also accepts, otherwise the programme's own. Renewal and
    /// deactivation ask for it.</summary>
    private string ActiveProduct =>
        LicenseGrant.Read(_settings.Settings.License, MachineId)?.Product is { } p &&
        AppIdentity.Current.AlsoAcceptsProducts.Contains(p)
            ? p
            : Product;

    /// <summary>The licence key this box is activated with, if any.</summary>
    public string? Key => _settings.Settings.LicenseKey;

    /// <summary>The grant to run on, if this box has one signed for THIS machine (see
    /// <see cref="LicenseGrant.Read"/>).</summary>
    public LicenseGrant? Grant
    {
        get
        {
            // A grant past its expiry no longer counts, unless this build keeps a licence
            // working offline.
            var grant = LicenseGrant.Read(_settings.Settings.License, MachineId);
            return grant is not null && (grant.ExpiresAt > DateTimeOffset.UtcNow || AppIdentity.Current.LicenceKeepsWorkingOffline)
                ? grant : null;
        }
    }

    /// <summary>Is this box running a paid activation right now?</summary>
    public bool IsLicensed => Grant is not null;

    public DateTimeOffset? ExpiresAt => Grant?.ExpiresAt;

    /// <summary>The site's purchase page (where the app points anyone without a key).</summary>
    public Uri PricingUrl => AppIdentity.Current.BuyPage ?? new Uri(_http.BaseAddress!, "pricing");

    /// <summary>Fired when this box is licensed, un-licensed, or re-issued.</summary>
    public event EventHandler? Changed;

    /// <summary>Records a key and looks it up. Nothing persists until the site grants it.</summary>
    public async Task<ActivationResult> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        key = key.Trim();

        // A key the site doesn't know for one product is offered for the next one this
        // programme accepts, before saying it isn't a key.
        HttpResponseMessage response = null!;
        string product = null!;
        foreach (var candidate in ProductsToTry)
        {
            product = candidate;

            response?.Dispose();
            // The response from the previous product is disposed first, so only the last answer
            // stays open for the switch below.
            response = await _http.PostAsJsonAsync("api/licence/activate",
                new { key, machineId = MachineId, name = Environment.MachineName, product }, JsonOptions, cancellationToken);
            // This is recorded on every attempt, whatever the answer, so after the loop it names
            // the last product tried for this key.
            _matched = (key, product);   // the key that decides which deactivation applies

            // Only NotFound moves on to the next product; any other answer, including a failure,
            // ends the loop and is handled below.
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                break;
            }
        }
        // ProductsToTry always yields at least the programme's own product, so by here a response
        // exists.
        using (response)
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    // A successful answer with no body saves the key with a null grant, so
                    // IsLicensed stays false even though this reports Activated.
                    Save(key, (await response.Content.ReadFromJsonAsync<Granted>(JsonOptions, cancellationToken))?.License);
                    return new(ActivationStatus.Activated, []);
                case HttpStatusCode.NotFound:
                    return new(ActivationStatus.UnknownKey, []);
                case HttpStatusCode.Forbidden:
                    return new(ActivationStatus.Revoked, []);
                case HttpStatusCode.Conflict:
                    var taken = await response.Content.ReadFromJsonAsync<SeatsTaken>(JsonOptions, cancellationToken);
                    // The list of PCs holding the seats is what the caller can offer to free
                    // through FreeUpAsync.
                    return new(ActivationStatus.InUseElsewhere, taken?.InUseOn ?? []);
                default:
                    // Throws for any other non-success status; a success code other than OK gets
                    // past it and reaches the throw below.
                    response.EnsureSuccessStatusCode();
                    throw new HttpRequestException($"The site answered {(int)response.StatusCode}."); // not reached
            }
        }
    }

    /// <summary>Keeps a grant the caller already holds rather than asking the site for it.
    /// Returns false when the grant is no good to <i>this</i> machine, in which case
    /// nothing is saved.</summary>
    public bool Adopt(string key, string signedLicense)
    {
        // The grant is checked against this machine before anything is written, so a grant signed
        // for another PC never replaces the current one.
        if (LicenseGrant.Read(signedLicense, MachineId) is null)
        {
            return false;
        }

        Save(key.Trim(), signedLicense);
        return true;
    }

    /// <summary>Turns an Etsy order number into this site's key for it.</summary>
    public async Task<ClaimResult> ClaimOrderAsync(int orderNumber, string email, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response = null!;
        foreach (var product in ProductsToTry)
        {
            response?.Dispose();
            response = await _http.PostAsJsonAsync("api/licence/claim-order",
                new { orderNumber, email = email.Trim(), product }, JsonOptions, cancellationToken);

            // Forbidden means the order is for another product — try the next one.
            if (response.StatusCode != HttpStatusCode.Forbidden)
            {
                break;
            }
        }
        using (response)
        {
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var claimed = await response.Content.ReadFromJsonAsync<Claimed>(JsonOptions, cancellationToken);
                    // Seats falls back to 0 when the body is missing, and Key may then be null
                    // even though the status is Claimed.
                    return new(ClaimStatus.Claimed, claimed?.Key, claimed?.Seats ?? 0);

                case HttpStatusCode.BadRequest or HttpStatusCode.NotFound:
                    return new(ClaimStatus.NotFound, null, 0);
                case HttpStatusCode.Forbidden:
                    return new(ClaimStatus.OtherProduct, null, 0);
                default:
                    response.EnsureSuccessStatusCode();
                    throw new HttpRequestException($"The site answered {(int)response.StatusCode}."); // not reached
            }
        }
    }

    /// <summary>Frees another installation's seat on the site. Nothing recorded on this PC
    /// is touched.</summary>
    public async Task FreeUpAsync(string key, ActivatedPc pc, CancellationToken cancellationToken = default)
    {
        // The product is the one recorded when this same key was last sent for activation, and
        // otherwise the programme's own, so the seat freed belongs to the product the site
        // matched.
        using var response = await _http.PostAsJsonAsync("api/licence/deactivate",
            new { key = key.Trim(), machineId = pc.Id, product = _matched is { } matched && matched.Key == key.Trim() ? matched.Product : Product }, JsonOptions, cancellationToken);

        // NotFound is ignored because a seat the site no longer knows is already free.
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>Gives this PC's seat back on the site, then forgets the grant locally.</summary>
    public async Task DeactivateAsync(CancellationToken cancellationToken = default)
    {
        if (Key is { } key)
        {
            using var response = await _http.PostAsJsonAsync("api/licence/deactivate",
                new { key, machineId = MachineId, product = ActiveProduct }, JsonOptions, cancellationToken);

            // Unknown key: the site has nothing here to free, and local cleanup is the point.
            if (response.StatusCode != HttpStatusCode.NotFound)
            {
                response.EnsureSuccessStatusCode();
            }
        }

        // The key is kept and only the grant is cleared, so the box keeps the key but is no longer
        // licensed. This runs only if the site call did not throw, so a failed call leaves the
        // grant in place.
        Save(Key, license: null);
    }

    /// <summary>Trades this PC's grant for a fresh one. A seat the site has dropped loses
    /// its licence outright; a merely unreachable site changes nothing — the current grant
    /// rides out its own expiry.</summary>
    public async Task RenewAsync(CancellationToken cancellationToken = default)
    {
        var key = Key;
        // This only needs a grant signed for this machine, even an expired one, so a lapsed grant
        // can still be renewed.
        if (key is null || LicenseGrant.Read(_settings.Settings.License, MachineId) is null)
        {
            return;   // nothing here to renew
        }

        try
        {
            using var response = await _http.PostAsJsonAsync("api/licence/renew",
                new { key, machineId = MachineId, product = ActiveProduct }, JsonOptions, cancellationToken);

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    Save(key, (await response.Content.ReadFromJsonAsync<Granted>(JsonOptions, cancellationToken))?.License);
                    break;
                // These answers mean the site has dropped this seat, so the grant is cleared now
                // rather than left to run until it expires.
                case HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.Gone:
                    _logger.LogInformation(
                        "The licence is no longer active on this PC (the site answered {Status})", (int)response.StatusCode);
                    Save(key, license: null);
                    break;
                // Any other status keeps the current grant, the same as when the site cannot be
                // reached.
                default:
                    _logger.LogWarning(
                        "Couldn't renew the licence: the site answered {Status}", (int)response.StatusCode);
                    break;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "Couldn't reach the site to renew the licence");
        }
    }

    /// <summary>Asks the site when this PC's trial ends and returns its signed answer
    /// (<see cref="TrialGrant"/>), or null if it sent none.</summary>
    internal async Task<string?> CheckTrialAsync(CancellationToken cancellationToken = default)
    {
        using var response = await _http.PostAsJsonAsync("api/trial",
            new { machineId = MachineId, product = Product }, JsonOptions, cancellationToken);
        // Unlike renewal, this throws on failure; TrialService.CheckAsync catches those failures.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<TrialChecked>(JsonOptions, cancellationToken))?.Trial;
    }

    public void Dispose() => _http.Dispose();

    private void Save(string? key, string? license)
    {
        _settings.Settings.LicenseKey = key;
        _settings.Settings.License = license;
        // A failed write is only logged: the new values stay in memory for this session, and
        // Changed still fires.
        try { _settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Couldn't save the licence");
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A non-reversible name for an installation: a hash of the product prefix
    /// and the installation id, or the machine name when there is none.</summary>
    internal static string MachineIdFrom(string installationId, string machineName,
        string prefix = "DallaTia") =>
        // Namespaced by product: one PC, two installations, two seats — each owns its own.
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes($"{prefix}:{installationId ?? machineName}")));

    /// <summary>
    /// The Web defaults use camelCase names and case-insensitive reading, matching the anonymous
    /// request bodies and the response records.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>What the site says back about a claimed Etsy order.</summary>
    public enum ClaimStatus
    {
        /// <summary>The order's key is yours to activate now.</summary>
        Claimed,

        /// <summary>No purchase carries that number and email, or the number was refused.</summary>
        NotFound,

        /// <summary>The order is real, but for another product.</summary>
        OtherProduct,
    }

    /// <param name="Key">The key the order redeems to.</param>
    /// <param name="Seats">How many installations it covers.</param>
    public sealed record ClaimResult(ClaimStatus Status, string? Key, int Seats);

    /// <summary>A grant the activate and renew calls hand back — the site's own signed
    /// blob, which only means something on the machine it was signed for.</summary>
    private sealed record Granted(string? License);

    /// <remarks>The PCs currently holding the seats — <see cref="ActivatedPc.Id"/> is what
    /// freeing one names.</remarks>
    private sealed record SeatsTaken(List<ActivatedPc>? InUseOn);

    private sealed record TrialChecked(string? Trial);   // the signed answer — or absent

    private sealed record Claimed(string? Key, int Seats);
}
