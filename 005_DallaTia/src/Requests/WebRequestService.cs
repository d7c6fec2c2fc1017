/*
 * Connects the karaoke host's PC to a requests website over one HttpClient whose base address
 * comes from configuration. Most calls go through SendAsync, which attaches the stored KJ key and
 * registers for a new key when there is none or when the site answers 401. The current session,
 * key and subscription codes live in the shared settings store: each method that changes them
 * calls Save and usually raises SessionChanged. The song catalogue is uploaded as a packed search
 * file when a session starts, and again whenever the catalogue changes while a session is saved.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using DallaTia.Catalog;
using DallaTia.Settings;
using DallaTia.SongSearch;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DallaTia.Requests;

public sealed partial class WebRequestService : IRequestService, IDisposable
{
    /// <summary>
    /// Header that carries the KJ key; Send sets it on each attempt from the settings, so a key
    /// gained by re-registering is used at once.
    /// </summary>
    private const string KeyHeader = "X-Kj-Key";
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, which the private reply
    /// records below depend on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Used only by the search-file upload, replacing CallTimeout for that one call.
    /// </summary>
    private static readonly TimeSpan UploadTimeout = TimeSpan.FromMinutes(10);

    // Applied to every call that doesn't name a longer limit of its own, so a connection
    // that stalls mid-response can't hang the whole subsystem.
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Lives as long as the service and is disposed in Dispose; its own Timeout is infinite, so
    /// every limit comes from Limit.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the key, the saved session, both subscription codes and the phone-singer list; each
    /// change here is followed by Save.
    /// </summary>
    private readonly UserSettingsStore _settings;
    private readonly CatalogService _catalog;
    private readonly ILogger<WebRequestService> _logger;

    /// <summary>
    /// Throws InvalidOperationException when Requests:SiteUrl is missing, before any subscription
    /// to the catalogue is made.
    /// </summary>
    public WebRequestService(IConfiguration configuration, UserSettingsStore settings,
        CatalogService catalog, ILogger<WebRequestService> logger)
    {
        _settings = settings;
        _catalog = catalog;
        _logger = logger;

        // HttpClient throws if a request is already under way while Timeout is changed, and
        // upload and other calls overlap each other's timeout window, so the one shared
        // timeout is off entirely and each call is limited to whatever it is meant to take.
        _http = new HttpClient
        {
            BaseAddress = new Uri(configuration["Requests:SiteUrl"] ??
                throw new InvalidOperationException("Requests:SiteUrl isn't set.")),
            Timeout = Timeout.InfiniteTimeSpan
        };

        // The song list goes to the requests site as a search file — a SQLite database
        // the site can query without holding every row in memory.
        _http.DefaultRequestHeaders.Add("X-DallaTia-Search-Files", "1");

        // Removed again in Dispose so the catalogue stops calling into a disposed client.
        _catalog.CatalogChanged += OnCatalogChanged;
    }

    /// <summary>
    /// Raised after a session is started, ended, dropped or given a new code; UseKjCode raises it
    /// even when no session is saved.
    /// </summary>
    public event EventHandler? SessionChanged;
    /// <summary>
    /// Raised only by OnCatalogChanged, and only when an upload really happened; StartSessionAsync
    /// reports its upload through its result instead.
    /// </summary>
    public event EventHandler? SongListSent;

    /// <summary>
    /// Null until the first SendCatalogAsync, then the title count of the latest check, whether or
    /// not an upload followed.
    /// </summary>
    public int? SongListSongs { get; private set; }

    /// <summary>
    /// Resolved by standard relative-URI rules, so the base address needs a trailing slash for
    /// "join" to be appended rather than replace its last segment.
    /// </summary>
    public Uri JoinUrl => new(_http.BaseAddress!, "join");

    public string? SubscriptionCode => _settings.Settings.RequestsSubscriptionCode;

    public RequestSession? Session
    {
        get
        {
            // A new RequestSession is built on each read, so callers never hold the stored record
            // itself.
            var saved = _settings.Settings.RequestSession;
            return saved == null ? null :
                new RequestSession(saved.Code, saved.SingerUrl, saved.StartedAt, saved.KjCode);
        }
    }

    /// <summary>A session is only delivered while the KJ's subscription is active — the
    /// site refuses to start one otherwise, and that surfaces as
    /// <see cref="SubscriptionRequiredException"/>.</summary>
    public async Task<StartedRequestSession> StartSessionAsync(CancellationToken cancellationToken = default)
    {
        await LinkLicenceAsync(cancellationToken);
        // LinkSubscriptionAsync only logs network and parse failures, so an unlinked subscription
        // shows up later as a 402 from the session POST.
        await LinkSubscriptionAsync(cancellationToken);
        // The catalogue goes up before the session is asked for; a 402 or 400 from the upload
        // throws here and no session is started.
        var (songCount, songListSent) = await SendCatalogAsync(cancellationToken);
        using var response = await SendAsync(HttpMethod.Post, "api/sessions", content: null, cancellationToken);
        // Checked before EnsureSuccessStatusCode so a 402 becomes SubscriptionRequiredException
        // rather than a plain HttpRequestException.
        ThrowIfSubscriptionRequired(response);
        response.EnsureSuccessStatusCode();

        // Read once as text because the same body is deserialized into two shapes.
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        var session = JsonSerializer.Deserialize<SavedRequestSession>(json, JsonOptions) ??
            throw new InvalidOperationException("The requests site didn't say what session it started.");
        // A FreeNight is built only when both numbers are present: a body with freeNight 2 and
        // freeNights 3 gives FreeNight(2, 3); with either missing it is null.
        var reply = JsonSerializer.Deserialize<FreeNightReply>(json, JsonOptions);

        // The local clock replaces any start time the site sent, and phone singers from an earlier
        // session are dropped.
        _settings.Settings.RequestSession = session with { StartedAt = DateTime.Now };
        _settings.Settings.RequestPhoneSingers.Clear();
        _settings.Save();

        SessionChanged?.Invoke(this, EventArgs.Empty);
        // Session is non-null here because a session was saved just above.
        return new StartedRequestSession(Session!, songCount, songListSent,
            reply is { FreeNight: { } first, FreeNights: { } numbered } ? new FreeNight(first, numbered) : null,
            reply?.HadRequest);
    }

    public async Task<SongListSaving?> GetSongListSavingAsync(CancellationToken cancellationToken = default)
    {
        // Same endpoint SendCatalogAsync uses for its version check; a null body or a missing
        // saving yields null.
        using var response = await SendAsync(HttpMethod.Get, "api/catalog", content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
        var onSite = await response.Content.ReadFromJsonAsync<CatalogOnSite>(JsonOptions, cancellationToken);
        return onSite?.Saving;
    }

    public async Task EndSessionAsync(CancellationToken cancellationToken = default)
    {
        var saved = _settings.Settings.RequestSession;
        // With nothing saved there is no call and no event.
        if (saved == null)
        {
            return;
        }

        using var response = await SendAsync(HttpMethod.Post, $"api/sessions/{saved.Code}/end",
            content: null, cancellationToken);

        // A session that's already gone is the end, not an error.
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            response.EnsureSuccessStatusCode();
        }

        // Local state is cleared only after success or 404; any other failure throws and keeps the
        // session saved.
        _settings.Settings.RequestSession = null;
        _settings.Settings.RequestPhoneSingers.Clear();
        _settings.Save();

        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task ReplaceQrCodeAsync(CancellationToken cancellationToken = default)
    {
        // The site chooses the new code; UseKjCode stores it along with the new singer URL.
        using var response = await SendAsync(HttpMethod.Post, "api/kj/code", content: null, cancellationToken);
        response.EnsureSuccessStatusCode();

        var replaced = await response.Content.ReadFromJsonAsync<ReplacedKjCode>(JsonOptions, cancellationToken) ??
            throw new InvalidOperationException("The requests site didn't say what the new code is.");
        UseKjCode(replaced);
    }

    /// <summary>Names the code a singer scans — <paramref name="code"/> if the site finds
    /// it free and valid.</summary>
    public async Task<ChooseCodeResult> ChooseCodeAsync(string code, CancellationToken cancellationToken = default)
    {
        // Content is passed as a factory so SendAsync can build a fresh body for a retry after
        // re-registering.
        using var response = await SendAsync(HttpMethod.Put, "api/kj/code",
            () => JsonContent.Create(new { code }, options: JsonOptions), cancellationToken);

        // 409 means another KJ holds the code and 400 means the site rejects its form; any other
        // failure throws.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            return ChooseCodeResult.Taken;
        }

        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            return ChooseCodeResult.Invalid;
        }

        response.EnsureSuccessStatusCode();

        var replaced = await response.Content.ReadFromJsonAsync<ReplacedKjCode>(JsonOptions, cancellationToken) ??
            throw new InvalidOperationException("The requests site didn't confirm the code.");
        UseKjCode(replaced);
        return ChooseCodeResult.Ok;
    }

    /// <summary>
    /// Replaces only the code and singer URL of the saved session, keeping its session code and
    /// start time.
    /// </summary>
    private void UseKjCode(ReplacedKjCode replaced)
    {
        var saved = _settings.Settings.RequestSession;
        if (saved != null)
        {
            _settings.Settings.RequestSession = saved with { KjCode = replaced.KjCode, SingerUrl = replaced.SingerUrl };
            _settings.Save();
        }

        SessionChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task<EnterCodeResult> EnterSubscriptionCodeAsync(string code,
        CancellationToken cancellationToken = default)
    {
        // Upper-cases the code and joins its space- or hyphen-separated pieces with single
        // hyphens: " ab cd-ef " becomes "AB-CD-EF", and "ab--cd" becomes "AB-CD".
        code = string.Join('-', code.ToUpperInvariant().Split([' ', '-'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        using var response = await SendAsync(HttpMethod.Post, "api/kj/subscription",
            () => JsonContent.Create(new { code }, options: JsonOptions), cancellationToken);

        // Neither 404 nor 402 stores the code, so LinkSubscriptionAsync will try it again.
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return EnterCodeResult.Unknown;
        }

        if (response.StatusCode == HttpStatusCode.PaymentRequired)
        {
            return EnterCodeResult.Ended;
        }

        response.EnsureSuccessStatusCode();

        // A null body reads as not adopted, and the code is still stored as linked.
        var linked = await response.Content.ReadFromJsonAsync<LinkedKj>(JsonOptions, cancellationToken);
        var switched = false;
        if (linked is { Adopted: true, Key: { } adopted })
        {
            // A code whose subscription already belongs to another KJ takes that KJ's key —
            // and its requests — so this one's session is of no use; no session simply
            // raises nothing.
            _settings.Settings.RequestsKjKey = adopted;
            switched = _settings.Settings.RequestSession != null;
            _settings.Settings.RequestSession = null;
            _settings.Settings.RequestPhoneSingers.Clear();
        }

        // Both settings hold the normalized code, so LinkSubscriptionAsync finds them equal and
        // skips the call next time.
        _settings.Settings.RequestsSubscriptionCode = code;
        _settings.Settings.RequestsLinkedSubscriptionCode = code;
        _settings.Save();
        if (switched)
        {
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }

        return EnterCodeResult.Ok;
    }

    /// <summary>Where the linked subscription stands right now.</summary>
    public async Task<SubscriptionStanding> GetSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/kj/subscription", content: null, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<SubscriptionStanding>(JsonOptions, cancellationToken) ??
            throw new InvalidOperationException("The requests site didn't say where the subscription stands.");
    }

    /// <summary>Ties a subscription code entered earlier to the site's KJ if it isn't yet;
    /// a failure is only logged, and it's tried again at the next session start.</summary>
    private async Task LinkSubscriptionAsync(CancellationToken cancellationToken)
    {
        // Skips a missing or empty code and one already linked; RegisterAsync clears the linked
        // code, so a new key triggers a relink here.
        var code = _settings.Settings.RequestsSubscriptionCode;
        if (code == null || code.Length == 0 || _settings.Settings.RequestsLinkedSubscriptionCode == code)
        {
            return;
        }

        try
        {
            // An Unknown or Ended result is dropped here, but the linked code stays unset, so the
            // attempt repeats at the next start.
            await EnterSubscriptionCodeAsync(code, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "Couldn't tie the requests site's KJ to this PC's subscription code");
        }
    }

    /// <summary>
    /// Shared by session start and the upload so both turn a 402 into the same exception.
    /// </summary>
    private static void ThrowIfSubscriptionRequired(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.PaymentRequired)
        {
            throw new SubscriptionRequiredException();
        }
    }

    public async Task<byte[]?> GetQrCodeAsync(CancellationToken cancellationToken = default)
    {
        var saved = _settings.Settings.RequestSession;
        if (saved == null)
        {
            return null;
        }

        // This call skips SendAsync, so it applies the per-call limit itself.
        using var limit = Limit(cancellationToken);

        // Anonymous deliberately: a singer's phone opens this with nothing but the code.
        using var response = await _http.GetAsync($"s/{saved.Code}/qr.png", limit.Token);
        // A 404 drops the saved session and returns null instead of throwing.
        if (ForgetSessionIfGone(response))
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<SongRequest>> GetPendingAsync(CancellationToken cancellationToken = default)
    {
        // No saved session gives an empty list without any call.
        var saved = _settings.Settings.RequestSession;
        if (saved == null)
        {
            return [];
        }

        using var response = await SendAsync(HttpMethod.Get, $"api/sessions/{saved.Code}/requests",
            content: null, cancellationToken);

        // A session the site no longer has is handed back as no requests rather than thrown.
        if (ForgetSessionIfGone(response))
        {
            return [];
        }

        response.EnsureSuccessStatusCode();
        // A null body also becomes an empty list.
        return await response.Content.ReadFromJsonAsync<List<SongRequest>>(JsonOptions, cancellationToken) ?? [];
    }

    /// <summary>
    /// Sends status "added" with singersAhead; the web defaults still write a null singersAhead as
    /// null.
    /// </summary>
    public Task MarkAddedAsync(string requestId, int? singersAhead, CancellationToken cancellationToken = default) =>
        MarkHandledAsync(requestId, new { status = "added", singersAhead }, cancellationToken);

    /// <summary>
    /// The reason is trimmed; a null reason stays null.
    /// </summary>
    public Task MarkDismissedAsync(string requestId, string? reason, CancellationToken cancellationToken = default) =>
        MarkHandledAsync(requestId, new { status = "dismissed", reason = reason?.Trim() }, cancellationToken);

    public async Task<bool> BlockSenderAsync(string requestId, CancellationToken cancellationToken = default)
    {
        // Returns false without a call when no session is saved.
        var saved = _settings.Settings.RequestSession;
        if (saved == null)
        {
            return false;
        }

        using var response = await SendAsync(HttpMethod.Post,
            $"api/sessions/{saved.Code}/requests/{requestId}/block", content: null, cancellationToken);

        // Already dealt with elsewhere is the answer either way — nothing to block.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Conflict)
        {
            return false;
        }

        response.EnsureSuccessStatusCode();
        return true;
    }

    public async Task<IReadOnlyList<BlockedRequester>> GetBlockedAsync(CancellationToken cancellationToken = default)
    {
        var saved = _settings.Settings.RequestSession;
        if (saved == null)
        {
            return [];
        }

        // Follows GetPendingAsync: no session or a 404 gives an empty list, and a 404 also forgets
        // the session.
        using var response = await SendAsync(HttpMethod.Get, $"api/sessions/{saved.Code}/blocked",
            content: null, cancellationToken);
        if (ForgetSessionIfGone(response))
        {
            return [];
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<BlockedRequester>>(JsonOptions, cancellationToken) ?? [];
    }

    public async Task UnblockAsync(int blockedId, CancellationToken cancellationToken = default)
    {
        // A missing session returns quietly, and a 404 from the site is not treated as a failure.
        var saved = _settings.Settings.RequestSession;
        if (saved == null)
        {
            return;
        }

        using var response = await SendAsync(HttpMethod.Post,
            $"api/sessions/{saved.Code}/blocked/{blockedId}/unblock", content: null, cancellationToken);

        // Unblocking somebody already free is what was asked for anyway.
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            response.EnsureSuccessStatusCode();
        }
    }

    /// <summary>
    /// Shared by both mark calls; without a saved session it returns without contacting the site.
    /// </summary>
    private async Task MarkHandledAsync(string requestId, object handling, CancellationToken cancellationToken)
    {
        var saved = _settings.Settings.RequestSession;
        if (saved == null)
        {
            return;
        }

        // A request that's already gone needs nothing more.
        using var response = await SendAsync(HttpMethod.Post,
            $"api/sessions/{saved.Code}/requests/{requestId}/handled",
            () => JsonContent.Create(handling, options: JsonOptions), cancellationToken);
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            response.EnsureSuccessStatusCode();
        }
    }

    public void Dispose()
    {
        // Unhooked first so no further catalogue change calls into a client about to be disposed.
        _catalog.CatalogChanged -= OnCatalogChanged;
        _http.Dispose();
    }

    /// <summary>Reads the catalogue and sends it as a search file unless the site already
    /// holds this version; returns the number of songs and whether anything was sent.</summary>
    private async Task<(int Songs, bool Sent)> SendCatalogAsync(CancellationToken cancellationToken)
    {
        // Reads the catalogue under the include-unreadable setting; the computed version is
        // compared with what the site reports.
        var titles = await _catalog.GetTitlesAsync(_settings.Settings.RequestsIncludeUnreadableSongs, cancellationToken);
        var version = CatalogUpload.VersionFor(titles);
        SongListSongs = titles.Count;

        // Scoped in its own block so this response is disposed before the upload starts.
        using (var response = await SendAsync(HttpMethod.Get, "api/catalog", content: null, cancellationToken))
        {
            response.EnsureSuccessStatusCode();
            var onSite = await response.Content.ReadFromJsonAsync<CatalogOnSite>(JsonOptions, cancellationToken);
            // A null body or version never matches the computed string, so that case falls through
            // to an upload.
            if (onSite?.Version == version)
            {
                return (titles.Count, false);
            }
        }

        await SendSearchFileAsync(titles, version, cancellationToken);
        return (titles.Count, true);
    }

    private async Task SendSearchFileAsync(IReadOnlyList<CatalogTitle> titles, string version,
        CancellationToken cancellationToken)
    {
        byte[] packed;
        // A fresh GUID in "N" form, 32 hex digits, keeps overlapping uploads from sharing a temp
        // file.
        var path = Path.Combine(Path.GetTempPath(), $"dallatia-songlist-{Guid.NewGuid():N}.sqlite");
        try
        {
            // Built and packed on the thread pool; the token only stops work that hasn't started
            // yet.
            packed = await Task.Run(() =>
            {
                SongSearchFile.Build(path, version, titles);
                return SongSearchFile.Pack(path);
            }, cancellationToken);
        }
        finally
        {
            // The temp file is removed whether or not building succeeded; an IOException is
            // ignored so it can't mask the build's own outcome.
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }

        // Expect: 100-continue lets the site answer, for example with 401 or 402, before the whole
        // file is sent; a retry rebuilds content over the same packed bytes.
        using var response = await SendAsync(HttpMethod.Put, "api/catalog/searchfile", () => SearchFile(packed),
            cancellationToken, UploadTimeout, expectContinue: true);
        ThrowIfSubscriptionRequired(response);
        // A 400 becomes a message asking the user to update the program.
        if (response.StatusCode == HttpStatusCode.BadRequest)
        {
            throw new InvalidOperationException("The requests site couldn't read the song list. Please make sure DallaTia is up to date.");
        }

        response.EnsureSuccessStatusCode();
    }

    /// <summary>Limits a call to <see cref="CallTimeout"/>, or to an explicit timeout a call
    /// needs instead.</summary>
    private static CancellationTokenSource Limit(CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        // Linked, so either the caller's cancellation or the timer ends the call: null gives 60
        // seconds, UploadTimeout gives 10 minutes; the caller disposes the source.
        var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout ?? CallTimeout);
        return limit;
    }

    /// <summary>
    /// Sent as raw bytes under the application/octet-stream type.
    /// </summary>
    private static ByteArrayContent SearchFile(byte[] packed) =>
        new(packed) { Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") } };

    private async void OnCatalogChanged(object? sender, EventArgs e)
    {
        // Uploads only while a session is saved; otherwise the next StartSessionAsync sends the
        // list.
        if (_settings.Settings.RequestSession == null)
        {
            return;
        }

        try
        {
            // No caller token here, so only the per-call limits bound the check and the upload.
            var (_, sent) = await SendCatalogAsync(CancellationToken.None);
            if (sent)
            {
                SongListSent?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or SubscriptionRequiredException
                                       or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Couldn't send the changed song list to the requests site");
        }
    }

    /// <summary>Sends a call under this copy's KJ key, registering for one first if there
    /// is none yet, and once more if the site no longer knows the key.</summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, Func<HttpContent>? content,
        CancellationToken cancellationToken, TimeSpan? timeout = null, bool expectContinue = false)
    {
        // One limit covers registering and both send attempts together; RegisterAsync also sets
        // its own limit inside it.
        using var limit = Limit(cancellationToken, timeout);
        cancellationToken = limit.Token;
        // A first call with no key registers before anything is sent.
        if (_settings.Settings.RequestsKjKey == null)
        {
            await RegisterAsync(cancellationToken);
        }

        var response = await Send();
        // Any answer other than 401, failure or not, goes back to the caller to judge.
        if (response.StatusCode != HttpStatusCode.Unauthorized)
        {
            return response;
        }

        // After a 401 the old response is freed, a new key is registered and the call is sent once
        // more; a second 401 is returned as it is.
        response.Dispose();
        await RegisterAsync(cancellationToken);
        return await Send();

        // A new HttpRequestMessage is built per attempt because a request message can't be sent
        // twice, and the content factory runs again for each.
        Task<HttpResponseMessage> Send()
        {
            var request = new HttpRequestMessage(method, url) { Content = content?.Invoke() };
            if (expectContinue)
            {
                request.Headers.ExpectContinue = true;
            }

            request.Headers.Add(KeyHeader, _settings.Settings.RequestsKjKey);
            return _http.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// Posts with no body and no key header; the key comes back in the reply.
    /// </summary>
    private async Task RegisterAsync(CancellationToken cancellationToken)
    {
        using var limit = Limit(cancellationToken);
        using var response = await _http.PostAsync("api/kjs", null, limit.Token);
        response.EnsureSuccessStatusCode();

        var registered = await response.Content.ReadFromJsonAsync<RegisteredKj>(JsonOptions, cancellationToken) ??
            throw new InvalidOperationException("The requests site didn't give this copy of DallaTia a key.");
        // A new key unlinks the subscription code and drops the saved session, since both were
        // tied to the old key.
        _settings.Settings.RequestsKjKey = registered.Key;
        _settings.Settings.RequestsLinkedSubscriptionCode = null;
        var hadSession = _settings.Settings.RequestSession != null;
        _settings.Settings.RequestSession = null;
        _settings.Save();
        if (hadSession)
        {
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns true for any 404, with or without a saved session; the event is raised only when a
    /// session was actually dropped.
    /// </summary>
    private bool ForgetSessionIfGone(HttpResponseMessage response)
    {
        if (response.StatusCode != HttpStatusCode.NotFound)
        {
            return false;
        }

        if (_settings.Settings.RequestSession != null)
        {
            _settings.Settings.RequestSession = null;
            _settings.Save();
            SessionChanged?.Invoke(this, EventArgs.Empty);
        }

        return true;
    }

    /// <summary>
    /// All fields are nullable because the site may leave any of them out.
    /// </summary>
    private sealed record FreeNightReply(int? FreeNight, int? FreeNights, bool? HadRequest);

    private sealed record RegisteredKj(string Key);

    private sealed record ReplacedKjCode(string KjCode, string SingerUrl);

    /// <summary>
    /// Only Adopted true together with a non-null Key switches this copy to the other KJ's key.
    /// </summary>
    private sealed record LinkedKj(bool Adopted, string? Key);

    /// <summary>
    /// Saving is optional, so a reply holding only a version still deserializes.
    /// </summary>
    private sealed record CatalogOnSite(string? Version, SongListSaving? Saving = null);
}
