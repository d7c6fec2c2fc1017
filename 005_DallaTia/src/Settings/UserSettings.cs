using System.Text.Json;
using System.Text.Json.Serialization;
using DallaTia.Catalog;

namespace DallaTia.Settings;

/// <summary>Everything the user has told DallaTia about themselves, so it comes back up the same.</summary>
public class UserSettings
{
    /// <summary>
    /// Lower bound for StopFadeSeconds. The property's setter does not enforce it, and a value read
    /// from the file is taken as written, so code that uses StopFadeSeconds has to keep it between
    /// this and MaxStopFadeSeconds.
    /// </summary>
    public const int MinStopFadeSeconds = 1;

    /// <summary>
    /// Upper bound for StopFadeSeconds; the default of 2 lies inside the range.
    /// </summary>
    public const int MaxStopFadeSeconds = 10;

    /// <summary>The library folders songs are found in.</summary>
    public List<LibraryFolder> LibraryFolders { get; set; } = [];

    /// <summary>
    /// The first library's folder, from before there could be more than one - written
    /// with every save so an older copy of the app is still pointed at a library.
    /// </summary>
    public string? CatalogFolder { get; set; }

    /// <summary>
    /// Besides its own use, this is the format given to the LibraryFolder that Load builds from
    /// CatalogFolder when an older file has no LibraryFolders.
    /// </summary>
    [JsonConverter(typeof(LenientEnumConverter<CatalogFileNameFormat>))]
    public CatalogFileNameFormat CatalogFileNameFormat { get; set; }

    /// <summary>What a double click on a song in the search results does.</summary>
    [JsonConverter(typeof(LenientEnumConverter<SingerDoubleClickAction>))]
    public SingerDoubleClickAction SingerDoubleClick { get; set; }

    /// <summary>How DallaTia works out who sings next.</summary>
    [JsonConverter(typeof(LenientEnumConverter<TurnOrder>))]
    public TurnOrder TurnOrder { get; set; }

    /// <summary>True when turns are taken in queue order.</summary>
    [JsonIgnore]
    public bool UsesQueue => TurnOrder == TurnOrder.Queue;

    /// <summary>Whether the queue pauses after each song.</summary>
    public bool QueuePausesAfterEachSong { get; set; }

    /// <summary>Whether DallaTia levels songs' volumes against one another.</summary>
    public bool LevelSongVolumes { get; set; }

    /// <summary>
    /// Whether songs are levelled on this run: levelling is offered, switched on, and
    /// karaoke is not playing through Winamp.
    /// </summary>
    [JsonIgnore]
    public bool LevellingSongVolumes => SongLevellingOffered && LevelSongVolumes && !PlaysInWinamp;

    /// <summary>Whether song levelling is offered at all.</summary>
    public static bool SongLevellingOffered =>
        Features.SongLevelling || AppIdentity.Current.OffersSongLevelling;

    /// <summary>Whether a second of the file's own silence is kept at the head before the song starts.</summary>
    public bool KeepSecondOfSilence { get; set; }

    /// <summary>
    /// Whether the bar under the play-list has its own Pause beside Play.
    /// </summary>
    public bool SeparatePauseButton { get; set; }

    /// <summary>Whether a completed song is removed from the list for the next one.</summary>
    public bool RemoveSongWhenPlayed { get; set; }

    /// <summary>Whether the Music tab is taken off the bar.</summary>
    public bool HideMusic { get; set; }

    /// <summary>
    /// Whether the Requests tab is taken off the bar.
    /// </summary>
    public bool HideRequests { get; set; }

    /// <summary>True where requests are hidden by the setting, or the edition has no requests at all.</summary>
    [JsonIgnore]
    public bool RequestsHidden => !Features.Requests || HideRequests;

    /// <summary>Whether the quick action buttons are taken off the bar.</summary>
    public bool HideQuickActions { get; set; }

    /// <summary>Whether the Help tab is taken off the bar, for sessions that have no use for it.</summary>
    public bool HideHelp { get; set; }

    /// <summary>Whether the Equaliser tab is taken off the bar, for sessions that have no use for it.</summary>
    public bool HideEqualizer { get; set; }

    /// <summary>Whether venues are used.</summary>
    public bool UseVenues { get; set; }

    /// <summary>Whether song titles come from the file's own tags rather than the catalogue.</summary>
    public bool MusicTitlesFromTags { get; set; }

    /// <summary>Whether a recording's leading silence is left out when it is played.</summary>
    public bool MusicSkipsSilence { get; set; }

    /// <summary>
    /// Which player plays karaoke: DallaTia itself, or Winamp.
    /// </summary>
    [JsonConverter(typeof(LenientEnumConverter<KaraokePlayer>))]
    public KaraokePlayer KaraokePlayer { get; set; }

    /// <summary>True where karaoke plays through Winamp, and the edition offers it.</summary>
    [JsonIgnore]
    public bool PlaysInWinamp =>
        (Features.Winamp || AppIdentity.Current.OffersWinamp)
        && KaraokePlayer == KaraokePlayer.Winamp;

    /// <summary>Whether CDG lyrics are drawn.</summary>
    public bool DrawsCdgLyrics { get; set; }

    /// <summary>
    /// Whether karaoke plays through the standalone BASS engine instead of
    /// AudioDJ.
    /// </summary>
    public bool UseBassEngine { get; set; }

    /// <summary>Whether video karaoke - and nothing else - plays through the standalone BASS engine instead of AudioDJ.</summary>
    public bool UseBassForVideos { get; set; }

    /// <summary>True wherever songs do not play through AudioDJ at all.</summary>
    [JsonIgnore]
    public bool PlaysThroughBass => (UseBassEngine || !Features.AudioDjStudio) && !PlaysInWinamp;

    /// <summary>
    /// True wherever video karaoke is not played through AudioDJ, individually or
    /// because whole songs are not played there either.
    /// </summary>
    [JsonIgnore]
    public bool PlaysVideosThroughBass =>
        (PlaysThroughBass || UseBassForVideos) && !PlaysInWinamp;

    /// <summary>The audio card songs are sent to; empty means the Windows default.</summary>
    public SavedAudioOutput? KaraokeOutput { get; set; }

    /// <summary>The audio card the filler between songs is sent to; empty means the Windows default.</summary>
    public SavedAudioOutput? FillerOutput { get; set; }

    /// <summary>Where the lyrics panel is shown in the Lyrics tab.</summary>
    [JsonConverter(typeof(LenientEnumConverter<LyricsPreviewPlace>))]
    public LyricsPreviewPlace LyricsPreview { get; set; }

    /// <summary>Whether the lyrics panel keeps its shape.</summary>
    public bool LyricsPreviewKeepsShape { get; set; }

    /// <summary>Whether the lyrics screen video keeps its shape.</summary>
    public bool LyricsScreenKeepsShape { get; set; }

    /// <summary>Whether the lyrics pop-out window starts covering its whole screen.</summary>
    public bool LyricsScreenFullScreen { get; set; }

    /// <summary>Whether the lyrics pop-out window floats above every other window, even while DallaTia is not the active one.</summary>
    public bool LyricsScreenAlwaysOnTop { get; set; }

    /// <summary>Which corner of the lyrics screen the requests QR code is shown in.</summary>
    [JsonConverter(typeof(LenientEnumConverter<QrCodeCorner>))]
    public QrCodeCorner LyricsScreenQrCodeCorner { get; set; }

    /// <summary>Whether the requests QR code is hidden on the lyrics screen while a song plays.</summary>
    public bool LyricsScreenQrCodeHiddenWhilePlaying { get; set; }

    /// <summary>Whether a ticker message runs along the bottom of the lyrics screen.</summary>
    public bool LyricsScreenShowsTicker { get; set; }

    /// <summary>Whether the ticker shows the singers coming up, in place of its own message.</summary>
    public bool LyricsScreenTickerShowsUpNext { get; set; }

    /// <summary>The Lyrics tab's ticker message.</summary>
    public string? LyricsScreenTickerMessage { get; set; }

    /// <summary>Most recent messages used on the ticker.</summary>
    public List<string> RecentTickerMessages { get; set; } = new();

    /// <summary>Between songs, what the lyrics screen shows with nothing left to sing.</summary>
    [JsonConverter(typeof(LenientEnumConverter<LyricsScreenBetweenSongs>))]
    public LyricsScreenBetweenSongs LyricsScreenBetweenSongs { get; set; }

    /// <summary>While a song is playing, what the lyrics screen shows instead of the video.</summary>
    [JsonConverter(typeof(LenientEnumConverter<LyricsScreenDuringSongs>))]
    public LyricsScreenDuringSongs LyricsScreenDuringSongs { get; set; }

    /// <summary>Where the countdown before a song's lyrics is shown.</summary>
    [JsonConverter(typeof(LenientEnumConverter<CountdownPlace>))]
    public CountdownPlace Countdown { get; set; }

    /// <summary>The picture the lyrics screen can show between songs.</summary>
    public string? LyricsScreenPicture { get; set; }

    /// <summary>Whether the requests QR code is shown on the lyrics screen.</summary>
    public bool LyricsScreenShowsQrCode { get; set; } = true;

    /// <summary>Whether the ticker also shows the requests code.</summary>
    public bool LyricsScreenTickerShowsRequestsCode { get; set; } = true;

    /// <summary>Whether the lyrics screen window was open when DallaTia last closed.</summary>
    public bool LyricsScreenOpen { get; set; } = true;

    /// <summary>Whether the equaliser is switched on.</summary>
    public bool EqualizerOn { get; set; }

    /// <summary>The equaliser preset last chosen.</summary>
    public string? EqualizerPreset { get; set; }

    /// <summary>
    /// The equaliser's band gains.
    /// </summary>
    public List<float> EqualizerGains { get; set; } = new();

    /// <summary>The KJ key requests are taken under.</summary>
    public string? RequestsKjKey { get; set; }

    /// <summary>Whether the try-it-on-a-phone step has been done.</summary>
    public bool TryItOnPhoneDone { get; set; }

    /// <summary>The requests session that was running, so it can carry on.</summary>
    public SavedRequestSession? RequestSession { get; set; }

    /// <summary>
    /// The licence number requests were linked with.
    /// </summary>
    public string? RequestsLinkedLicence { get; set; }

    /// <summary>The requests subscription code.</summary>
    public string? RequestsSubscriptionCode { get; set; }

    /// <summary>The subscription code requests were linked with.</summary>
    public string? RequestsLinkedSubscriptionCode { get; set; }

    /// <summary>Singers who have requested from a phone, keyed by name.</summary>
    public Dictionary<string, int> RequestPhoneSingers { get; set; } = new();

    /// <summary>Whether requests can include songs that can't be read.</summary>
    public bool RequestsIncludeUnreadableSongs { get; set; }

    /// <summary>The licence number DallaTia is licensed with, or none on a trial.</summary>
    public string? LicenseKey { get; set; }

    /// <summary>Evidence that a licence actually covers this copy.</summary>
    public string? License { get; set; }

    /// <summary>When the trial first started.</summary>
    public DateTimeOffset? TrialStartedAt { get; set; }

    /// <summary>The latest time the trial was seen running.</summary>
    public DateTimeOffset? TrialLastSeenAt { get; set; }

    /// <summary>When the website was last asked whether a newer build is out.</summary>
    public DateTimeOffset? UpdatesCheckedAt { get; set; }

    /// <summary>
    /// The trial record.
    /// </summary>
    public string? Trial { get; set; }

    /// <summary>
    /// Whether exception reports are logged.
    /// </summary>
    public bool ExceptionLogging { get; set; }

    /// <summary>
    /// System.Text.Json builds this class with its parameterless constructor and sets only the
    /// properties present in the file. So this initializer, and the true and non-zero defaults
    /// below, are what a file written before the property existed loads with. Properties marked
    /// JsonIgnore are worked out on every read and never written.
    /// </summary>
    public float FontSize { get; set; } = 9f;

    /// <summary>
    /// Read through AppThemeConverter instead of the LenientEnumConverter the other enum settings
    /// use. A new file, or one without this key, starts on Dark.
    /// </summary>
    [JsonConverter(typeof(AppThemeConverter))]
    public AppTheme Theme { get; set; } = AppTheme.Dark;

    /// <summary>Whether the library list shows every song when the search box is empty.</summary>
    public bool ShowAllSongsWhenSearchEmpty { get; set; } = true;

    /// <summary>Whether silence is looked for when songs are added.</summary>
    public bool FindSilenceWhenAdding { get; set; } = true;

    /// <summary>Whether a song fades out when it is stopped.</summary>
    public bool FadeOutOnStop { get; set; } = true;

    /// <summary>Whether dragging the progress bar seeks, instead of only jumping there on a click.</summary>
    public bool DragProgressBarToSeek { get; set; } = true;

    /// <summary>How long a song's fade on stopping takes, in whole seconds, from
    /// <see cref="MinStopFadeSeconds"/> to <see cref="MaxStopFadeSeconds"/>.</summary>
    public int StopFadeSeconds { get; set; } = 2;

    /// <summary>Whether DallaTia waits for the filler to fade.</summary>
    public bool WaitForFillerToFade { get; set; } = true;

    /// <summary>The sound effects that can be played.</summary>
    public List<SoundEffect> SoundEffects { get; set; } = new();

    /// <summary>The music player's volume.</summary>
    public int MusicVolume { get; set; } = 60;

    /// <summary>The karaoke player's volume.</summary>
    public int KaraokeVolume { get; set; } = 100;

    /// <summary>Whether videos are drawn with the older renderer.</summary>
    public bool UsesOlderVideoRenderer { get; set; } = true;

    /// <summary>The pedals the user has assigned.</summary>
    public List<PedalAssignment> PedalAssignments { get; set; } = new();

    /// <summary>The position and size each moved/resized window was saved with, keyed by the window's full type name.</summary>
    public Dictionary<string, WindowLayout> Windows { get; set; } = new();
}

/// <summary>
/// A requests session that was running, saved so it can carry on.
/// </summary>
public record SavedRequestSession(string Code, string SingerUrl, DateTime? StartedAt = null, string? KjCode = null);

/// <summary>An audio card, by both its id and the name shown on screen.</summary>
public record SavedAudioOutput(string Id, string Name);

/// <summary>A sound effect that can be played, by name.</summary>
public record SoundEffect(string Name, string FilePath);
