/*
 * Checks the text and QR code that LyricsWindow shows besides the lyrics, using WebRequestService
 * pointed at a SiteStandIn fixture and an AppEvents hub shared with LyricsPicture. Services post
 * their updates to the UI thread, so every read runs the dispatcher's pending jobs first through
 * OnScreen. A request session is opened by importing one song and starting a session, after which
 * the ticker and the QR code change. The tests share the OnTheirOwn collection and so never run in
 * parallel with the other UI-thread tests.
 */
using Avalonia.LogicalTree;
using Avalonia.Threading;
using DallaTia.Catalog;
using DallaTia.Desktop.Player;
using DallaTia.Requests;
using DallaTia.Settings;
using DallaTia.Tests.Requests;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace DallaTia.Tests.Lyrics;

/// <summary>What the lyrics screen tells the room besides the lyrics, with requests on the site stand-in.</summary>
[Collection(OnTheirOwn.Name)]
public sealed class LyricsScreenTests : IClassFixture<SiteStandIn>, IDisposable
{
    private readonly SiteStandIn _site;
    private readonly ScratchDatabase _db = new();
    private readonly UserSettingsStore _settings;
    private readonly WebRequestService _requests;
    private readonly AppEvents _events = new();
    private readonly LyricsPicture _picture;

    public LyricsScreenTests(SiteStandIn site)
    {
        _site = site;
        _settings = new UserSettingsStore(Path.Combine(_db.Folder, "desktop-settings.json"));
        // An in-memory configuration whose only key points Requests:SiteUrl at the fixture's
        // address.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Requests:SiteUrl"] = site.Url.ToString() }).Build();
        _requests = new WebRequestService(configuration, _settings, new CatalogService(_db), NullLogger<WebRequestService>.Instance);
        _picture = new LyricsPicture(_events);
    }

    public void Dispose()
    {
        _requests.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// Imports one catalog song before opening a session and returns the session so its singer code
    /// can be checked.
    /// </summary>
    private async Task<RequestSession> StartSessionAsync()
    {
        await new CatalogService(_db).ImportSongsAsync([new("/songs/SF001 - ABBA - Waterloo.cdg", "Waterloo", "ABBA", "SF001", AudioOnly: false)]);
        return (await _requests.StartSessionAsync()).Session;
    }

    /// <summary>Reads on the UI thread once what the services posted to it has run.</summary>
    private static Task<T> OnScreen<T>(Func<T> read) => Ui.Run(() =>
    {
        // Runs what the services posted, so the value read reflects every change made before this
        // call.
        Dispatcher.UIThread.RunJobs();
        return read();
    });

    [Fact]
    public async Task The_ticker_tells_who_is_up_next_the_hosts_message_and_how_to_request()
    {
        var settings = _settings.Settings;
        (settings.LyricsScreenShowsTicker, settings.LyricsScreenTickerShowsUpNext, settings.LyricsScreenTickerMessage) = (true, true, "  Happy hour till 9 ");
        var engine = await LyricsViewTests.EngineAsync(_db, _settings);
        var ticker = await Ui.Run(() => new LyricsWindow(_picture, engine, _settings, _requests, _events)
            .GetLogicalDescendants().OfType<LyricsTicker>().Single());
        Task<string?> Text() => OnScreen(() => ticker.IsVisible ? ticker.Text : null);

        Assert.Equal("Happy hour till 9", await Text());
        _events.SetUpNext(["Ann", "Bob"]);
        // Up next, then the message, joined by a bullet with six spaces on each side.
        const string both = "Up next: Ann, then Bob      •      Happy hour till 9";
        Assert.Equal(both, await Text());

        var session = await StartSessionAsync();
        // Once a session opens, the request line is added with the site's host and the session's
        // singer code.
        Assert.Equal($"{both}      •      Request your songs at {_site.Url.Authority}/join with the code {session.SingerCode}", await Text());

        // Hiding requests drops only the request part and keeps the up-next text and the message.
        settings.HideRequests = true;
        _settings.Save();
        Assert.Equal(both, await Text());

        settings.LyricsScreenShowsTicker = false;
        _settings.Save();
        // With the ticker off, Text reports null because the ticker is no longer visible.
        Assert.Null(await Text());
    }

    [Fact]
    public async Task The_QR_code_shows_only_while_a_session_is_open_and_not_over_a_song_when_asked()
    {
        var code = await Ui.Run(() => new RequestQrCode(_requests, _settings, _picture));
        // The code is fetched from the site after the session changes.
        Task<bool> Showing(bool expected) => Ui.Await(async () =>
        {
            // Polls up to 100 times, 20 ms apart, about 2 s in all. It returns the value it last
            // saw, so a timeout fails the assert instead of hanging.
            for (var tries = 0; tries < 100 && code.Showing != expected; tries++)
                await Task.Delay(20);
            return code.Showing;
        });

        Assert.False(await OnScreen(() => code.Showing));
        await StartSessionAsync();
        Assert.True(await Showing(true));

        _settings.Settings.LyricsScreenQrCodeHiddenWhilePlaying = true;
        // With the setting on, a song on the lyrics picture hides the code, and clearing the
        // picture shows it again.
        Assert.False(await OnScreen(() => { _picture.Show(null, "Waterloo"); return code.Showing; }));
        Assert.True(await OnScreen(() => { _picture.Clear(); return code.Showing; }));

        // Ending the session hides the code once the site has answered.
        await _requests.EndSessionAsync();
        Assert.False(await Showing(false));
    }
}
