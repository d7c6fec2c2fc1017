// Stands in for the maker's web site: its licence server (which here always refuses), the song
// requests site that singers' phones post to (state kept in memory) and the update file.
// Run: dotnet run --project stubs/site -- --urls http://127.0.0.1:5080

using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using QRCoder;

var app = WebApplication.Create(args);
var gate = new object();
var kjs = new Dictionary<string, Kj>();
var sessions = new Dictionary<string, Session>(StringComparer.OrdinalIgnoreCase);
var ids = 0;
var updates = Path.GetFullPath(app.Configuration["UpdatesFolder"] ?? "updates", app.Environment.ContentRootPath);

// No key, grant or signature is ever made: each answer is the refusal LicenseService reads as one.
app.MapPost("api/licence/activate", () => Results.NotFound());          // a key the site doesn't know
app.MapPost("api/licence/deactivate", () => Results.NotFound());        // no seat here to free
app.MapPost("api/licence/renew", () => Results.StatusCode(410));        // the grant is gone
app.MapPost("api/licence/claim-order", () => Results.NotFound());       // no such order
app.MapPost("api/trial", () => Results.Ok(new { trial = (string?)null })); // no signed answer

app.MapPost("api/kjs", () =>
{
    var kj = new Kj(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
    lock (gate) kjs[kj.Key] = kj;
    return Results.Ok(new { kj.Key });
});

// Everything under api/ below is a host's own, reached only with the key api/kjs gave it.
var api = app.MapGroup("api").AddEndpointFilter(async (context, next) =>
{
    Kj? kj;
    lock (gate) kj = kjs.GetValueOrDefault(context.HttpContext.Request.Headers["X-Kj-Key"].ToString());
    if (kj is null) return Results.Unauthorized();
    context.HttpContext.Items[nameof(Kj)] = kj;
    return await next(context);
});

api.MapPost("sessions", (HttpContext c) =>
{
    var kj = HostOf(c);
    lock (gate)
    {
        // A host's lasting code, drawn at its first session, keeps its QR the same from night to night.
        kj.KjCode ??= Draw();
        // A host has one open session, so its own code reaches exactly one; starting again ends the last.
        var session = kj.Open = new Session(Draw(), kj);
        sessions[session.Code] = session;
        return Results.Ok(new { session.Code, singerUrl = SingerUrl(c.Request, kj.KjCode ?? session.Code), session.StartedAt, kj.KjCode });
    }
});

api.MapPost("sessions/{code}/end", (HttpContext c, string code) =>
{
    lock (gate)
    {
        if (OpenSession(code, HostOf(c)) is not { } session) return Results.NotFound();
        session.Kj.Open = null;
        return Results.NoContent();
    }
});

api.MapGet("catalog", (HttpContext c) =>
{
    lock (gate) return Results.Ok(new { HostOf(c).Version });
});

api.MapPut("catalog/searchfile", async (HttpContext c) =>
{
    var kj = HostOf(c);
    // A new file per upload, so phones searching the last one are never reading a half-written file.
    var path = Path.Combine(Path.GetTempPath(), $"site-search-{Guid.NewGuid():N}.sqlite");
    string version;
    try
    {
        await using (var file = File.Create(path))
        await using (var unzip = new GZipStream(c.Request.Body, CompressionMode.Decompress))
            await unzip.CopyToAsync(file);
        version = VersionOf(path);
    }
    catch (Exception e) when (e is InvalidDataException or SqliteException)
    {
        File.Delete(path);
        return Results.Problem("That isn't a gzipped search file.", statusCode: 400);
    }

    string? old;
    lock (gate) (old, kj.SearchFile, kj.Version) = (kj.SearchFile, path, version);
    if (old is not null) File.Delete(old);
    return Results.NoContent();
});

api.MapPost("kj/code", (HttpContext c) =>
{
    lock (gate) return Results.Ok(UseCode(c.Request, HostOf(c), Draw()));
});

api.MapPut("kj/code", (HttpContext c, CodeBody body) =>
{
    var code = body.Code?.Trim().ToUpperInvariant();
    if (code is not { Length: >= 4 and <= 20 } || !code.All(char.IsAsciiLetterOrDigit))
        return Results.Problem("A code is 4 to 20 letters or digits.", statusCode: 400);
    lock (gate)
    {
        var kj = HostOf(c);
        return Taken(code, kj) ? Results.Problem("Another host has that code.", statusCode: 409) : Results.Ok(UseCode(c.Request, kj, code));
    }
});

// This stand-in issues no subscription codes, so none is known and every host stands on the free terms.
api.MapPost("kj/subscription", () => Results.NotFound());
api.MapGet("kj/subscription", () =>
    Results.Ok(new { required = false, linked = false, active = false, status = "free", endsAt = (DateTimeOffset?)null }));

api.MapPost("kj/licence", (HttpContext c, KeyBody body) =>
{
    lock (gate) HostOf(c).Licence = body.Key;
    return Results.NoContent();
});

api.MapGet("sessions/{code}/requests", (HttpContext c, string code) =>
{
    lock (gate)
        return OpenSession(code, HostOf(c)) is { } session
            ? Results.Ok(session.Requests.Where(r => r.Outcome is null).ToList())
            : Results.NotFound();
});

api.MapPost("sessions/{code}/requests/{id}/handled", (HttpContext c, string code, string id, Handling body) =>
{
    if (body.Status is not ("added" or "dismissed"))
        return Results.Problem("status is added or dismissed.", statusCode: 400);
    lock (gate)
    {
        if (OpenSession(code, HostOf(c))?.Requests.Find(r => r.Id == id && r.Outcome is null) is not { } request)
            return Results.NotFound();
        request.Outcome = body;
        return Results.NoContent();
    }
});

api.MapPost("sessions/{code}/requests/{id}/block", (HttpContext c, string code, string id) =>
{
    lock (gate)
    {
        if (OpenSession(code, HostOf(c)) is not { } session || session.Requests.Find(r => r.Id == id) is not { } sent)
            return Results.NotFound();
        if (sent.Outcome is not null) return Results.Conflict();
        var fromDevice = session.Requests.Where(r => r.DeviceId == sent.DeviceId).ToList();
        var block = new Block(++ids, sent.DeviceId, fromDevice.Select(r => r.SingerName).Distinct().ToList());
        session.Blocks.Add(block);
        // What the blocked phone still has waiting goes with it, so the host doesn't see it again.
        foreach (var request in fromDevice) request.Outcome ??= new Handling("dismissed", null, "blocked");
        return Results.Ok(block);
    }
});

api.MapGet("sessions/{code}/blocked", (HttpContext c, string code) =>
{
    lock (gate)
        return OpenSession(code, HostOf(c)) is { } session ? Results.Ok(session.Blocks.ToList()) : Results.NotFound();
});

api.MapPost("sessions/{code}/blocked/{id:int}/unblock", (HttpContext c, string code, int id) =>
{
    lock (gate)
        return OpenSession(code, HostOf(c))?.Blocks.RemoveAll(b => b.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
});

// Anonymous: the app and singers' phones fetch it with nothing but the session code.
app.MapGet("s/{code}/qr.png", (HttpRequest req, string code) =>
{
    string url;
    lock (gate)
    {
        if (OpenSession(code, null) is not { } session) return Results.NotFound();
        url = SingerUrl(req, session.Kj.KjCode ?? session.Code);
    }
    return Results.File(PngByteQRCodeHelper.GetQRCode(url, QRCodeGenerator.ECCLevel.M, 10), "image/png");
});

// What a singer's phone posts: the song must be one in the host's uploaded search file.
app.MapPost("s/{code}/requests", (string code, PhoneRequest body) =>
{
    if (string.IsNullOrWhiteSpace(body.SingerName) || body.SongName is null || body.ArtistName is null
        || body.DiscName is null || string.IsNullOrWhiteSpace(body.DeviceId))
        return Results.Problem("singerName, songName, artistName, discName and deviceId are needed.", statusCode: 400);
    lock (gate)
    {
        if ((OpenSession(code, null) ?? kjs.Values.FirstOrDefault(k => string.Equals(k.KjCode, code, StringComparison.OrdinalIgnoreCase))?.Open)
            is not { } session)
            return Results.Problem("No one is taking requests at that code.", statusCode: 404);
        if (session.Blocks.Any(b => b.DeviceId == body.DeviceId))
            return Results.Problem("The host has blocked requests from this phone.", statusCode: 403);
        if (session.Kj.SearchFile is not { } file || !HasSong(file, body))
            return Results.Problem("That song isn't in the host's song list.", statusCode: 422);
        var request = new SongRequest((++ids).ToString(), body.SingerName.Trim(), body.SongName, body.ArtistName,
            body.DiscName, DateTime.UtcNow, body.DeviceId, body.KeyChange);
        session.Requests.Add(request);
        return Results.Created((string?)null, new { request.Id });
    }
});

// Updates:MacUrl points here; a missing file is how the program learns nothing newer is out.
app.MapGet("updates/{name}", (string name) =>
{
    var path = Path.Combine(updates, name);
    return Path.GetFileName(name) == name && File.Exists(path) ? Results.File(path, "text/plain") : Results.NotFound();
});

// The unpacked search files live only as long as the site's memory of them.
app.Lifetime.ApplicationStopped.Register(() =>
{
    lock (gate)
        foreach (var kj in kjs.Values)
            if (kj.SearchFile is { } file) File.Delete(file);
});

app.Run();

static Kj HostOf(HttpContext c) => (Kj)c.Items[nameof(Kj)]!;

static string SingerUrl(HttpRequest req, string code) => $"{req.Scheme}://{req.Host}{req.PathBase}/s/{code}";

// Only while its host has it open does a session answer; an ended one is gone (404) to everyone.
Session? OpenSession(string code, Kj? kj) =>
    sessions.GetValueOrDefault(code) is { } s && s.Kj.Open == s && (kj is null || s.Kj == kj) ? s : null;

// Session codes and hosts' chosen codes share one space, since a phone reaches a session by either.
bool Taken(string code, Kj? kj) =>
    sessions.TryGetValue(code, out var s) && s.Kj != kj
    || kjs.Values.Any(k => k != kj && string.Equals(k.KjCode, code, StringComparison.OrdinalIgnoreCase));

string Draw()
{
    string code;
    // No 0/O or 1/I, so a code read off a screen is typed right.
    do code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
    while (Taken(code, null));
    return code;
}

static object UseCode(HttpRequest req, Kj kj, string code)
{
    kj.KjCode = code;
    return new { kjCode = code, singerUrl = SingerUrl(req, code) };
}

// Unpooled, so a replaced search file can be deleted at once.
static SqliteConnection OpenSearchFile(string path)
{
    var db = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
    db.Open();
    return db;
}

static string VersionOf(string path)
{
    using var db = OpenSearchFile(path);
    using var songs = db.CreateCommand();
    // Fails unless Songs has the columns phones are matched against.
    songs.CommandText = "SELECT Title, Artist, Disc, Words FROM Songs LIMIT 1";
    songs.ExecuteScalar();
    using var info = db.CreateCommand();
    info.CommandText = "SELECT Value FROM Info WHERE Name = $name";
    info.Parameters.AddWithValue("$name", "Version");
    return info.ExecuteScalar() as string ?? throw new InvalidDataException("The search file names no version.");
}

static bool HasSong(string path, PhoneRequest song)
{
    using var db = OpenSearchFile(path);
    using var find = db.CreateCommand();
    find.CommandText = "SELECT 1 FROM Songs WHERE Title = $title AND Artist = $artist AND Disc = $disc LIMIT 1";
    find.Parameters.AddWithValue("$title", song.SongName);
    find.Parameters.AddWithValue("$artist", song.ArtistName);
    find.Parameters.AddWithValue("$disc", song.DiscName);
    return find.ExecuteScalar() is not null;
}

sealed class Kj(string key)
{
    public string Key { get; } = key;
    public string? KjCode { get; set; }
    public string? Licence { get; set; }
    public string? SearchFile { get; set; }
    public string? Version { get; set; }
    public Session? Open { get; set; }
}

sealed class Session(string code, Kj kj)
{
    public string Code { get; } = code;
    public Kj Kj { get; } = kj;
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public List<SongRequest> Requests { get; } = [];
    public List<Block> Blocks { get; } = [];
}

sealed record SongRequest(string Id, string SingerName, string SongName, string ArtistName, string DiscName,
    DateTime RequestedAt, string DeviceId, int KeyChange)
{
    [JsonIgnore] public Handling? Outcome { get; set; }
}

sealed record Block(int Id, [property: JsonIgnore] string DeviceId, List<string> SingerNames);

sealed record Handling(string? Status, int? SingersAhead, string? Reason);

sealed record CodeBody(string? Code);

sealed record KeyBody(string? Key);

sealed record PhoneRequest(string? SingerName, string? SongName, string? ArtistName, string? DiscName, int KeyChange, string? DeviceId);
