/*
 * Runs the Requests screen against the site the SiteStandIn fixture serves. HostAsync builds a rig
 * with three ABBA songs backed by real tone files. TakeAsync opens the screen, starts taking
 * requests, posts each given request with its phone id, and refreshes until the grid holds one row
 * per request. Tests then act through row buttons, the grid's context menu and dialogs, and check
 * the status text, the rotation queue and the site's answers.
 */
using System.Net;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using DallaTia.Catalog;
using DallaTia.Desktop.Screens;
using DallaTia.Requests;
using DallaTia.Rotation;
using DallaTia.Singers;
using DallaTia.Tests.Engine;
using DallaTia.Tests.Program;
using DallaTia.Tests.Requests;
using static DallaTia.Tests.Screens.OnScreen;

namespace DallaTia.Tests.Screens;

/// <summary>The Requests screen against the site stand-in, with phones posting as a singer's phone posts.</summary>
[Collection(nameof(ProgramRig))]
public sealed class RequestsScreenTests(SiteStandIn site) : IClassFixture<SiteStandIn>, IDisposable
{
    private readonly HttpClient _phone = new();

    public void Dispose() => _phone.Dispose();

    /// <summary>The program on the stand-in, with ABBA's songs in its catalog.</summary>
    private async Task<ProgramRig> HostAsync()
    {
        // The rig is given the fixture's Url as its site address. The last test builds a rig
        // without one.
        var rig = new ProgramRig(site.Url.ToString());
        // Each song has a WAV file, so songs added to the rotation point at files that exist.
        await rig.Get<CatalogService>().ImportSongsAsync(new[] { "Dancing Queen", "Waterloo", "Mamma Mia" }.Select(title =>
            new CatalogService.ImportedSong(Tone.Wav(Path.Combine(rig.Scratch.Folder, title + ".wav")), title, "ABBA", "SF001", AudioOnly: false)).ToList());
        return rig;
    }

    private async Task<HttpStatusCode> PhoneAsync(ProgramRig rig, string singer, string song, string phone)
    {
        // The `!` assumes a session has already started, which TakeAsync ensures before any post.
        using var response = await _phone.PostAsJsonAsync($"{rig.Get<IRequestService>().Session!.SingerUrl}/requests",
            new { singerName = singer, songName = song, artistName = "ABBA", discName = "SF001", keyChange = 0, deviceId = phone });
        return response.StatusCode;
    }

    /// <summary>The screen in a window, taking requests, with these sent from phones and listed.</summary>
    private async Task<(OnScreen On, DataGrid Grid)> TakeAsync(ProgramRig rig, params (string Singer, string Song, string Phone)[] requests)
    {
        var on = new OnScreen(rig.Get<RequestsScreen>().View);
        Assert.True(await ProgramRig.Until(() => on.Says("Not taking requests")));
        Click(on.Find<Button>("Start Taking Requests"));
        // "3 songs" matches the three titles HostAsync imports.
        Assert.True(await ProgramRig.Until(() => on.Says("Taking requests: sent 3 songs to the requests site")));
        foreach (var (singer, song, phone) in requests)
            Assert.Equal(HttpStatusCode.Created, await PhoneAsync(rig, singer, song, phone));
        var grid = on.Grids.Single();
        Click(on.Find<Button>("Refresh"));
        // Posts do not show until Refresh is pressed, so the test waits for a row count equal to
        // the number of requests sent.
        Assert.True(await ProgramRig.Until(() => Rows<RequestRow>(grid).Count == requests.Length));
        return (on, grid);
    }

    /// <summary>Presses the Add button on a singer's row, once the grid shows it.</summary>
    private static async Task AddAsync(DataGrid grid, string singer)
    {
        // The Add button is the only button in the singer's row. The row exists only once the grid
        // has drawn it, so the lookup is retried.
        Button? Add() => grid.GetVisualDescendants().OfType<DataGridRow>().FirstOrDefault(r => (r.DataContext as RequestRow)?.Request.SingerName == singer)
            ?.GetVisualDescendants().OfType<Button>().SingleOrDefault();
        Assert.True(await ProgramRig.Until(() => Add() is not null));
        Click(Add()!);
    }

    [Fact]
    public async Task A_request_from_a_phone_is_added_to_the_rotation_another_dismissed_and_a_sender_blocked()
    {
        using var rig = await HostAsync();
        await Ui.Await(async () =>
        {
            var (on, grid) = await TakeAsync(rig, ("Ann", "Dancing Queen", "phone-1"), ("Cy", "Waterloo", "phone-2"), ("Dee", "Mamma Mia", "phone-3"));

            await AddAsync(grid, "Ann");
            Assert.True(await ProgramRig.Until(() => on.Says("Added \"Dancing Queen\" to Ann's list (they've joined the rotation)")));
            var ann = Assert.Single(await rig.Get<RotationService>().ListQueueAsync());
            Assert.Equal(("Ann", "Dancing Queen"), (ann.SingerName, Assert.Single(ann.Songs).SongName));

            // The context menu acts on the selected row, so a row is selected before each menu
            // item is chosen.
            var menu = grid.ContextMenu!.ItemsSource;
            grid.SelectedItem = Rows<RequestRow>(grid).Single(r => r.Request.SingerName == "Cy");
            Choose(Item(menu, "Dismiss...")!);
            Assert.Contains("Dismiss Cy's request for Waterloo?", await on.AnswerAsync("Dismiss", "Not tonight"));
            Assert.True(await ProgramRig.Until(() => on.Says("Dismissed Cy's request")));

            grid.SelectedItem = Assert.Single(Rows<RequestRow>(grid));
            Choose(Item(menu, "Block Singer...")!);
            await on.AnswerAsync("Yes");
            Assert.True(await ProgramRig.Until(() => on.Says("Blocked the phone that sent Dee's request")));
            Assert.Empty(Rows<RequestRow>(grid));
            Assert.Empty(await rig.Get<IRequestService>().GetPendingAsync());
            // The sender phone-3 is now blocked, so any later post from it is refused whatever
            // singer or song it names.
            Assert.Equal(HttpStatusCode.Forbidden, await PhoneAsync(rig, "Dee", "Waterloo", "phone-3"));
            on.Window.Close();
        });
    }

    [Fact]
    public async Task A_request_goes_to_the_saved_singer_of_that_name_asks_about_a_close_one_and_then_knows_the_phone()
    {
        using var rig = await HostAsync();
        var singers = rig.Get<SingerService>();
        await singers.AddAsync("Ann");
        var jonathan = await singers.AddAsync("Jonathan");
        await Ui.Await(async () =>
        {
            // "  ANN " matches the saved Ann despite spaces and case. "Jonathon" is only close to
            // Jonathan and shows as "Jonathan?". "Zed" matches no one and is a new singer.
            var (on, grid) = await TakeAsync(rig, ("  ANN ", "Dancing Queen", "phone-1"), ("Jonathon", "Waterloo", "phone-2"), ("Zed", "Mamma Mia", "phone-3"));
            Assert.Equal(["Ann", "Jonathan?", "New singer"], Rows<RequestRow>(grid).Select(r => r.MatchText));

            // Only a close name asks who it's for, offering the closest saved singer first.
            await AddAsync(grid, "Jonathon");
            Assert.Contains("Close to the name typed: check it's the right person.", await on.AnswerAsync("Add to Rotation"));
            Assert.True(await ProgramRig.Until(() => on.Says("Added \"Waterloo\" to Jonathan's list")));
            var performer = Assert.Single(await rig.Get<RotationService>().ListQueueAsync());
            // The rotation entry carries the saved Jonathan's id, not a newly made singer.
            Assert.Equal((jonathan, "Waterloo"), (performer.SingerId, Assert.Single(performer.Songs).SongName));

            // The phone is now known as Jonathan's, whatever name it sends.
            Assert.Equal(HttpStatusCode.Created, await PhoneAsync(rig, "Jo", "Mamma Mia", "phone-2"));
            Click(on.Find<Button>("Refresh"));
            // "(phone)" marks a match made by phone id rather than by name.
            Assert.True(await ProgramRig.Until(() => Rows<RequestRow>(grid).Any(r => r.MatchText == "Jonathan (phone)")));
            on.Window.Close();
        });
    }

    [Fact]
    public async Task The_host_changes_the_lasting_QR_code_from_the_screen()
    {
        using var rig = await HostAsync();
        await Ui.Await(async () =>
        {
            var (on, _) = await TakeAsync(rig);
            var change = on.Find<Button>("Change QR Code...");
            // The change button is awaited until it is visible, because it only shows once
            // requests are being taken.
            Assert.True(await ProgramRig.Until(() => change.IsVisible));
            Click(change);
            // The opening text keeps the theme's colour, so it's drawn.
            var opening = (await on.DialogAsync()).GetLogicalDescendants().OfType<TextBlock>().First(t => t.Text?.StartsWith("This code is in your QR code") == true);
            Assert.NotNull(opening.Foreground);
            await on.AnswerAsync("Use This Code", "annsbarfridaynights");
            // The code typed in lower case is announced in upper case.
            Assert.True(await ProgramRig.Until(() => on.Says("New QR code: singers now use the code ANNSBARFRIDAYNIGHTS")));
            on.Window.Close();
        });
    }

    [Fact]
    public async Task The_try_it_on_your_phone_cards_waiting_dot_blinks()
    {
        await Ui.Await(async () =>
        {
            var card = new TryItOnPhoneCard();
            card.ShowWaiting();
            // The dot is the first child of the row that holds the waiting text.
            var dot = card.GetLogicalDescendants().OfType<StackPanel>()
                .Single(row => row.Children.OfType<TextBlock>().Any(text => text.Text == "Waiting for your first request...")).Children[0];
            // The blink is detected as the opacity dropping below 1 at some point within five
            // seconds.
            Assert.True(await ProgramRig.Until(() => dot.Opacity < 1, seconds: 5));
            // TakeAway removes the card once the check is done.
            card.TakeAway();
        });
    }

    [Fact]
    public async Task With_no_site_to_reach_starting_says_so_and_takes_no_requests()
    {
        // This rig is built without a site address, unlike the other tests in the class.
        using var rig = new ProgramRig();
        await Ui.Await(async () =>
        {
            var on = new OnScreen(rig.Get<RequestsScreen>().View);
            Assert.True(await ProgramRig.Until(() => on.Says("Not taking requests")));
            Click(on.Find<Button>("Start Taking Requests"));
            Assert.True(await ProgramRig.Until(() => on.Says("Couldn't reach the requests service")));
            // A failed start leaves no session, so phones cannot post.
            Assert.Null(rig.Get<IRequestService>().Session);
            on.Window.Close();
        });
    }
}
