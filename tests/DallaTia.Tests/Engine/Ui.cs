using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

// One Avalonia for the whole test assembly, since Avalonia is set up once per process.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: AvaloniaTestApplication(typeof(DallaTia.Tests.Ui))]

namespace DallaTia.Tests;

/// <summary>Runs code on Avalonia's UI thread, headless. Its dispatcher only runs timers and posts while
/// something is dispatched, so waiting for them is done here too.</summary>
public static class Ui
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.GetOrStartForAssembly(typeof(Ui).Assembly);

    // Drawn by Skia, so a window's rendered frame can be read back; themed as the program is, so windows show their content.
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Themed>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    private sealed class Themed : Application
    {
        // The program's App adds the grids' own theme beside the Fluent one.
        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
            Styles.Add(new Avalonia.Markup.Xaml.Styling.StyleInclude(new Uri("avares://DallaTia.Tests/"))
                { Source = new Uri("avares://Avalonia.Controls.DataGrid/Themes/Fluent.xaml") });
        }
    }

    public static Task Run(Action action) => Session.Dispatch(action, CancellationToken.None);

    public static Task<T> Run<T>(Func<T> func) => Session.Dispatch(func, CancellationToken.None);

    /// <summary>Waits on the UI thread, so timers and posts run meanwhile.</summary>
    public static Task<T> Await<T>(Func<Task<T>> wait) => Session.Dispatch(wait, CancellationToken.None);

    public static Task Await(Func<Task> wait) => Await(async () => { await wait(); return true; });
}
