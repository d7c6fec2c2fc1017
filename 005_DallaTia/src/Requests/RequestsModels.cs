using Microsoft.Extensions.Logging;

namespace DallaTia.Requests;

// Models for the singer-requests feature, and a stand-in service for builds that don't offer it.

/// <summary>One song a singer has asked for that still needs actioning.</summary>
/// <param name="KeyChange">How many semitones the singer wants the song moved, zero for none.</param>
public record SongRequest(
    string Id,
    string SingerName,
    string SongName,
    string ArtistName,
    string DiscName,
    DateTime RequestedAt,
    string? DeviceId = null,
    string? SingerId = null,
    int KeyChange = 0);

/// <summary>A requester the host has blocked.</summary>
/// <param name="SingerNames">The singer names recorded under this block.</param>
public record BlockedRequester(int Id, IReadOnlyList<string> SingerNames);

/// <summary>
/// A requests session the host has opened. <see cref="KjCode"/>, when present, is the code the singer page
/// uses in preference to <see cref="Code"/>.
/// </summary>
public record RequestSession(string? Code, string SingerUrl, DateTime? StartedAt, string? KjCode)
{
    /// <summary>The code singers use to reach the session: the KJ code when there is one, otherwise the session code.</summary>
    public string? SingerCode => KjCode ?? Code;
}

/// <summary>
/// Result of <see cref="IRequestService.StartSessionAsync"/> — the session, how many songs were counted,
/// whether that list has been sent yet, and whether the session already had requests.
/// </summary>
/// <param name="FreeNight">Information about the host's free night, when there is one.</param>
/// <param name="HadRequest">Whether the session already had song requests on it, when known.</param>
public record StartedRequestSession(RequestSession Session, int SongCount, bool SongListSent, FreeNight? FreeNight = null, bool? HadRequest = null);

/// <summary>Progress of an in-flight song list save.</summary>
public record SongListSaving(int Songs, bool Started, int Percent, bool Retrying);

/// <summary>
/// Stand-in request service for builds without song requests — the same shape as the real thing, but it offers
/// no requests: starting a session is refused and every other call completes with nothing to report. The only
/// network call it makes is closing a session an earlier version left open.
/// </summary>
public sealed class NoRequestService : IRequestService
{
    public NoRequestService(DallaTia.Settings.UserSettingsStore settings, WebRequestService web, Microsoft.Extensions.Logging.ILogger<NoRequestService> logger)
    {
        // A requests session an earlier version left open would otherwise go on being advertised as the QR
        // link, now that new sessions are never started. Close it once — best-effort, and only over the
        // network when there's actually one to close (a null remembered session is free).
        if (settings.Settings.RequestSession is not null)
            _ = CloseLeftOverSessionAsync(web, logger);
    }

    /// <summary>
    /// The constructor discards this task, so failures are caught here rather than surfacing to a
    /// caller. Only network, cancellation and invalid-operation exceptions are caught and logged;
    /// any other exception type is not handled here.
    /// </summary>
    private static async Task CloseLeftOverSessionAsync(WebRequestService web, Microsoft.Extensions.Logging.ILogger logger)
    {
        try
        {
            await web.EndSessionAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Nothing here clears the remembered session, so if closing fails, a later
            // construction will try again.
            logger.LogInformation(ex, "Couldn't close the requests session left open by an earlier version");
        }
    }

    public RequestSession? Session => null;
    public string? SubscriptionCode => null;
    /// <summary>
    /// The join link is fixed and returned even though Session is always null.
    /// </summary>
    public Uri JoinUrl => new Uri("https://requests-site.example/join");
    /// <summary>
    /// The empty accessors drop every handler, so subscribers are never called. Nothing here
    /// changes the session anyway.
    /// </summary>
    public event EventHandler? SessionChanged { add { } remove { } }
    /// <summary>
    /// This method isn't async, so the exception is thrown at the call itself rather than returned
    /// as a faulted task. A caller sees it even before awaiting.
    /// </summary>
    public Task<StartedRequestSession> StartSessionAsync(CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("This version of DallaTia doesn't have song requests.");
    public Task<SongListSaving?> GetSongListSavingAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<SongListSaving?>(null);
    /// <summary>No song list is ever saved, so there is never a count.</summary>
    public int? SongListSongs => null;
    /// <summary>
    /// As with SessionChanged, handlers are dropped. No song list is ever sent.
    /// </summary>
    public event EventHandler? SongListSent { add { } remove { } }
    /// <summary>
    /// Ending a session does nothing here. The only session this class ever closes is the left-over
    /// one, through WebRequestService in the constructor.
    /// </summary>
    public Task EndSessionAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task ReplaceQrCodeAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// Every code is reported as invalid, whatever is passed.
    /// </summary>
    public Task<ChooseCodeResult> ChooseCodeAsync(string code, CancellationToken cancellationToken = default) =>
        Task.FromResult(ChooseCodeResult.Invalid);
    /// <summary>
    /// Every subscription code is reported as unknown.
    /// </summary>
    public Task<EnterCodeResult> EnterSubscriptionCodeAsync(string code, CancellationToken cancellationToken = default) =>
        Task.FromResult(EnterCodeResult.Unknown);
    /// <summary>
    /// The standing has every flag false and every optional detail null.
    /// </summary>
    public Task<SubscriptionStanding> GetSubscriptionAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new SubscriptionStanding(false, false, false, null, null, null, null));
    /// <summary>
    /// There is never a QR image, so callers get null rather than an empty array.
    /// </summary>
    public Task<byte[]?> GetQrCodeAsync(CancellationToken cancellationToken = default) => Task.FromResult<byte[]?>(null);
    /// <summary>
    /// An empty list rather than null, so callers can enumerate without a check.
    /// </summary>
    public Task<IReadOnlyList<SongRequest>> GetPendingAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<SongRequest>>(Array.Empty<SongRequest>());
    public Task MarkAddedAsync(string requestId, int? singersAhead, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task MarkDismissedAsync(string requestId, string? reason, CancellationToken cancellationToken = default) => Task.CompletedTask;
    /// <summary>
    /// False means no one was blocked.
    /// </summary>
    public Task<bool> BlockSenderAsync(string requestId, CancellationToken cancellationToken = default) => Task.FromResult(false);
    public Task<IReadOnlyList<BlockedRequester>> GetBlockedAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<BlockedRequester>>(Array.Empty<BlockedRequester>());
    public Task UnblockAsync(int blockedId, CancellationToken cancellationToken = default) => Task.CompletedTask;
}
