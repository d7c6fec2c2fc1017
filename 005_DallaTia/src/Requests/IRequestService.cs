/*
 * Declares the requests service: session state and its change events, starting and ending a
 * session, join and subscription codes, the QR code, and the pending requests a host can add,
 * dismiss or block. Each method is async and takes an optional cancellation token.
 */
namespace DallaTia.Requests;

/// <summary>Song requests from singers' phones, through the requests site.</summary>
public interface IRequestService
{
    RequestSession? Session { get; }
    string? SubscriptionCode { get; }
    /// <summary>Where singers go to join a session.</summary>
    Uri JoinUrl { get; }
    /// <summary>How many songs the last song list sent held.</summary>
    int? SongListSongs { get; }
    /// <summary>
    /// Both events are plain EventHandler and pass no data, so handlers read the properties above
    /// for the new state.
    /// </summary>
    event EventHandler? SessionChanged;
    event EventHandler? SongListSent;
    Task<StartedRequestSession> StartSessionAsync(CancellationToken cancellationToken = default);
    Task<SongListSaving?> GetSongListSavingAsync(CancellationToken cancellationToken = default);
    Task EndSessionAsync(CancellationToken cancellationToken = default);
    Task ReplaceQrCodeAsync(CancellationToken cancellationToken = default);
    Task<ChooseCodeResult> ChooseCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<EnterCodeResult> EnterSubscriptionCodeAsync(string code, CancellationToken cancellationToken = default);
    Task<SubscriptionStanding> GetSubscriptionAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The result can be null, so a caller must handle having no image bytes.
    /// </summary>
    Task<byte[]?> GetQrCodeAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SongRequest>> GetPendingAsync(CancellationToken cancellationToken = default);
    Task MarkAddedAsync(string requestId, int? singersAhead, CancellationToken cancellationToken = default);
    Task MarkDismissedAsync(string requestId, string? reason, CancellationToken cancellationToken = default);
    Task<bool> BlockSenderAsync(string requestId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<BlockedRequester>> GetBlockedAsync(CancellationToken cancellationToken = default);
    Task UnblockAsync(int blockedId, CancellationToken cancellationToken = default);
}

/// <summary>
/// The result of ChooseCodeAsync.
/// </summary>
public enum ChooseCodeResult { Ok, Taken, Invalid }

/// <summary>
/// The result of EnterSubscriptionCodeAsync.
/// </summary>
public enum EnterCodeResult { Ok, Unknown, Ended }

/// <summary>How a requester's typed name matches the saved singers.</summary>
public enum SingerMatchKind { New, Exact, Close }
