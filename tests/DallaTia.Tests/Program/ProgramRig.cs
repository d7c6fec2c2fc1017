using DallaTia.Desktop;
using DallaTia.Desktop.Engine;
using DallaTia.Desktop.Updates;
using DallaTia.Licensing;
using DallaTia.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DallaTia.Tests.Program;

/// <summary>
/// The program's services as DesktopApp builds them, on the BASS stand-in, with the settings and the
/// database in a scratch folder and the site's addresses on this machine. Built and used on the UI
/// thread (<see cref="Ui"/>), as the program makes its views and the engine's timers there.
/// </summary>
public sealed class ProgramRig : IDisposable
{
    private static readonly object Building = new();
    /// <summary>Every host made, kept as the program keeps its one: a collected channel's end sync would call a freed delegate.</summary>
    private static readonly List<IHost> Hosts = [];

    public ScratchDatabase Scratch { get; }
    public IHost Host { get; }

    /// <param name="site">The site stand-in's address; by default one where nothing answers.</param>
    public ProgramRig(string site = "http://127.0.0.1:1/", bool migrate = true)
    {
        Scratch = new ScratchDatabase(migrate);
        // The settings' folder is read from the variable when the store is made, so it is made here.
        lock (Building)
        {
            Environment.SetEnvironmentVariable(UserSettingsStore.FolderVariable, Scratch.Folder);
            Host = DesktopApp.Build<BassEngine, TestMachine, NoUpdates>([
                $"--ConnectionStrings:Default=Data Source={Scratch.FilePath}",
                $"--Licensing:SiteUrl={site}", $"--Requests:SiteUrl={site}", $"--Updates:MacUrl={site}updates/mac.txt"]);
            Get<UserSettingsStore>();
            Hosts.Add(Host);
        }
    }

    public T Get<T>() where T : notnull => Host.Services.GetRequiredService<T>();

    /// <summary>Waits on the UI thread, so its timers and posts run, until done or out of patience.</summary>
    public static async Task<bool> Until(Func<bool> done, double seconds = 20)
    {
        for (var watch = System.Diagnostics.Stopwatch.StartNew(); !done() && watch.Elapsed.TotalSeconds < seconds;)
            await Task.Delay(20);
        return done();
    }

    public void Dispose() => Scratch.Dispose();

    private sealed class TestMachine : IMachineIdentity
    {
        public string? InstallationId => "test-machine";
    }
}
