using System.Diagnostics;

namespace DallaTia.Tests.Requests;

/// <summary>The site stand-in (stubs/site), run from this project's output folder on a loopback port
/// the system picks, and stopped afterwards.</summary>
public sealed class SiteStandIn : IAsyncLifetime
{
    // The stand-in unpacks uploaded song lists into its temp folder; a kill skips its own cleanup.
    private readonly string _temp = Directory.CreateTempSubdirectory("dallatia-site-").FullName;
    private Process? _site;

    public Uri Url { get; private set; } = null!;

    /// <summary>Where the site serves updates/{name} from.</summary>
    public string UpdatesFolder => Directory.CreateDirectory(Path.Combine(_temp, "updates")).FullName;

    public async Task InitializeAsync()
    {
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Site.dll"), "--urls", "http://127.0.0.1:0", "--UpdatesFolder", UpdatesFolder])
        {
            RedirectStandardOutput = true,
            Environment = { ["TMPDIR"] = _temp },
        };
        _site = Process.Start(start)!;

        // Kestrel logs the port it was given once it listens; reading on drains the log so it never blocks.
        var listening = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
        _site.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null)
                listening.TrySetException(new InvalidOperationException("The site stand-in stopped before it listened."));
            else if (e.Data.IndexOf("http://127.0.0.1:") is >= 0 and var at)
                listening.TrySetResult(new Uri(e.Data[at..].Trim() + "/"));
        };
        _site.BeginOutputReadLine();
        Url = await listening.Task.WaitAsync(TimeSpan.FromMinutes(1));
    }

    public Task DisposeAsync()
    {
        if (_site is not null)
        {
            _site.Kill();
            _site.WaitForExit();
            _site.Dispose();
        }

        Directory.Delete(_temp, recursive: true);
        return Task.CompletedTask;
    }
}
