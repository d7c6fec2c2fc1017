/*
 * Tests the program's calls to the site the SiteStandIn fixture serves: requests sessions, phone
 * requests, blocking, host codes, and licence and trial checks. Each test builds one or more hosts
 * with HostAsync, and each host gets its own migrated scratch database, a two-song catalog, a
 * settings file in that folder, and a WebRequestService whose configuration points at the
 * fixture's Url. PhoneAsync posts JSON to a session's SingerUrl the way a singer's phone does, so
 * the returned status codes show what the site accepted. Dispose frees the shared phone client and
 * then everything HostAsync recorded in _made.
 */
using System.Net;
using System.Net.Http.Json;
using DallaTia.Catalog;
using DallaTia.Licensing;
using DallaTia.Requests;
using DallaTia.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace DallaTia.Tests.Requests;

/// <summary>The program's site calls, each host its own PC (settings, catalog) against one running stand-in.</summary>
public sealed class WebRequestServiceTests(SiteStandIn site) : IClassFixture<SiteStandIn>, IDisposable
{
    /// <summary>
    /// Every scratch database and service HostAsync creates is recorded here so that Dispose frees
    /// it. Dispose frees them in the order they were made.
    /// </summary>
    private readonly List<IDisposable> _made = [];
    /// <summary>
    /// A single client serves every phone post in the class, because no post belongs to any one
    /// host.
    /// </summary>
    private readonly HttpClient _phone = new();

    [Fact]
    public async Task A_session_sends_the_song_list_and_takes_phone_requests_for_its_songs_until_it_ends()
    {
        var (requests, settings) = await HostAsync();
        // The key is set before the session starts, so the start records it as
        // RequestsLinkedLicence.
        settings.Settings.LicenseKey = "KEY-1";

        var started = await requests.StartSessionAsync();
        Assert.NotNull(settings.Settings.RequestsKjKey);
        Assert.Equal("KEY-1", settings.Settings.RequestsLinkedLicence);
        Assert.True(started.SongListSent);
        // The count is two because HostAsync imports exactly two songs.
        Assert.Equal(2, started.SongCount);

        var session = started.Session;
        Assert.Equal(HttpStatusCode.Created, await PhoneAsync(session, "Dancing Queen"));
        Assert.Equal(HttpStatusCode.Created, await PhoneAsync(session, "Waterloo"));
        // A title that is not in the song list the host sent is refused with 422, and it never
        // reaches the pending list.
        Assert.Equal(HttpStatusCode.UnprocessableEntity, await PhoneAsync(session, "Not On The List"));
        var pending = await requests.GetPendingAsync();
        Assert.Equal(["Dancing Queen", "Waterloo"], pending.Select(r => r.SongName));
        // These values come from PhoneAsync's fixed payload: singer Ann, artist ABBA, disc SF001
        // and key change 2.
        Assert.Equal(("Ann", "ABBA", "SF001", 2), (pending[0].SingerName, pending[0].ArtistName, pending[0].DiscName, pending[0].KeyChange));

        // Both adding a request and dismissing one take it out of the pending list, which is why
        // the next check finds nothing pending.
        await requests.MarkAddedAsync(pending[0].Id, singersAhead: 3);
        await requests.MarkDismissedAsync(pending[1].Id, "Not tonight");
        Assert.Empty(await requests.GetPendingAsync());

        var png = await requests.GetQrCodeAsync();
        // These are the first four bytes of the PNG signature. The `!` is there because
        // GetQrCodeAsync returns a nullable array.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png![..4]);

        await requests.EndSessionAsync();
        Assert.Null(requests.Session);
        // After the session ends, its singer address answers 404 to the same post that earlier got
        // 201.
        Assert.Equal(HttpStatusCode.NotFound, await PhoneAsync(session, "Dancing Queen"));

        // The site still holds this catalog's list, so the next night doesn't send it again, and the
        // host's lasting code keeps the QR the same.
        var again = await requests.StartSessionAsync();
        Assert.False(again.SongListSent);
        Assert.Equal(session.KjCode!, again.Session.SingerCode);
    }

    [Fact]
    public async Task A_blocked_phone_is_refused_until_it_is_unblocked()
    {
        var (requests, _) = await HostAsync();
        var session = (await requests.StartSessionAsync()).Session;
        await PhoneAsync(session, "Dancing Queen");

        // BlockSenderAsync takes a request id, blocks the phone that sent that request, and
        // removes the request from the pending list.
        Assert.True(await requests.BlockSenderAsync(Assert.Single(await requests.GetPendingAsync()).Id));
        Assert.Empty(await requests.GetPendingAsync());
        var blocked = Assert.Single(await requests.GetBlockedAsync());
        // The blocked entry records the singer names that phone has used.
        Assert.Equal(["Ann"], blocked.SingerNames);
        // PhoneAsync always sends deviceId "phone-1", so this different song is refused with 403
        // because of the sender.
        Assert.Equal(HttpStatusCode.Forbidden, await PhoneAsync(session, "Waterloo"));

        await requests.UnblockAsync(blocked.Id);
        Assert.Empty(await requests.GetBlockedAsync());
        Assert.Equal(HttpStatusCode.Created, await PhoneAsync(session, "Waterloo"));
    }

    [Fact]
    public async Task A_host_chooses_a_free_code_for_phones_and_a_subscription_code_nobody_issued_is_unknown()
    {
        // A second host claims "OTHERS" first, so the host under test can meet a code that is
        // already in use.
        var (other, _) = await HostAsync();
        Assert.Equal(ChooseCodeResult.Ok, await other.ChooseCodeAsync("OTHERS"));
        var (requests, _) = await HostAsync();
        await requests.StartSessionAsync();

        Assert.Equal(ChooseCodeResult.Ok, await requests.ChooseCodeAsync("annsbarfridaynights"));
        // "others" counts as Taken against "OTHERS", so codes are compared without regard to case.
        Assert.Equal(ChooseCodeResult.Taken, await requests.ChooseCodeAsync("others"));
        // This code is rejected as Invalid, not Taken.
        Assert.Equal(ChooseCodeResult.Invalid, await requests.ChooseCodeAsync("no!"));
        var session = requests.Session!;
        // The code is stored in upper case, whatever case it was typed in.
        Assert.Equal("ANNSBARFRIDAYNIGHTS", session.SingerCode);
        // The phone address now follows the new code, and a post to it succeeds.
        Assert.Equal(HttpStatusCode.Created, await PhoneAsync(session, "Dancing Queen"));

        // A subscription code that the site never issued comes back Unknown, and nothing is stored
        // for it.
        Assert.Equal(EnterCodeResult.Unknown, await requests.EnterSubscriptionCodeAsync("ab cd-ef"));
        Assert.Null(requests.SubscriptionCode);
    }

    [Fact]
    public async Task The_licence_site_refuses_a_key_and_the_local_trial_and_key_stand()
    {
        var (_, settings) = await HostAsync();
        // The licence service shares this host's settings store. FixedMachine gives it a constant
        // installation id, and the using statement disposes it at the end of the test.
        using var licence = new LicenseService(Configuration(), settings, new FixedMachine(), NullLogger<LicenseService>.Instance);
        var trial = new TrialService(settings, licence, NullLogger<TrialService>.Instance);

        // The key is passed with spaces around it. The site answers UnknownKey, and no key is
        // kept.
        Assert.Equal(ActivationStatus.UnknownKey, (await licence.ActivateAsync(" KEY-2 ")).Status);
        Assert.Null(licence.Key);

        // A key with no grant signed for this machine has nothing to renew, so nothing is cleared.
        settings.Settings.LicenseKey = "KEY-2";
        await licence.RenewAsync();
        Assert.Equal("KEY-2", licence.Key);

        // EndsAt is captured before CheckAsync so the test can show the trial check changes
        // nothing locally.
        var ends = trial.EndsAt;
        await trial.CheckAsync();
        Assert.Null(settings.Settings.Trial);
        Assert.Equal(ends, trial.EndsAt);
        Assert.False(trial.Ended);
    }

    /// <summary>A host's PC as the program puts it together: a catalog of two songs, settings in a
    /// scratch folder, and the requests service on the stand-in.</summary>
    private async Task<(WebRequestService Requests, UserSettingsStore Settings)> HostAsync()
    {
        // A fresh database for each call means that hosts in one test share no catalog and no
        // settings.
        var database = new ScratchDatabase();
        _made.Add(database);
        var catalog = new CatalogService(database);
        await catalog.ImportSongsAsync([Song("Dancing Queen"), Song("Waterloo")]);
        var settings = new UserSettingsStore(Path.Combine(database.Folder, "desktop-settings.json"));
        // The service is recorded for disposal together with its database.
        var requests = new WebRequestService(Configuration(), settings, catalog, NullLogger<WebRequestService>.Instance);
        _made.Add(requests);
        return (requests, settings);

        // The file names follow the "disc - artist - title" pattern, and the disc is the same
        // SF001 that phones send.
        static CatalogService.ImportedSong Song(string title) => new($"/songs/SF001 - ABBA - {title}.cdg", title, "ABBA", "SF001", AudioOnly: false);
    }

    /// <summary>
    /// The requests section and the licensing section both point at the fixture's Url.
    /// </summary>
    private IConfiguration Configuration() => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["Requests:SiteUrl"] = site.Url.ToString(),
        ["Licensing:SiteUrl"] = site.Url.ToString(),
    }).Build();

    /// <summary>What a singer's phone posts at the address the QR code gives it.</summary>
    private async Task<HttpStatusCode> PhoneAsync(RequestSession session, string song)
    {
        // The response is disposed as soon as its status code has been read.
        using var response = await _phone.PostAsJsonAsync($"{session.SingerUrl}/requests", new
        {
            singerName = "Ann", songName = song, artistName = "ABBA", discName = "SF001", keyChange = 2, deviceId = "phone-1",
        });
        return response.StatusCode;
    }

    public void Dispose()
    {
        _phone.Dispose();
        _made.ForEach(made => made.Dispose());
    }

    /// <summary>
    /// FixedMachine gives the licence service a constant installation id, so its checks do not
    /// depend on the machine that runs the tests.
    /// </summary>
    private sealed class FixedMachine : IMachineIdentity
    {
        public string? InstallationId => "test-installation";
    }
}
