using System.Reflection;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using DallaTia.Desktop.Engine;
using DallaTia.Desktop.Screens;
using DallaTia.Music;
using DallaTia.Settings;
using DallaTia.Tests.Engine;
using DallaTia.Tests.Program;

namespace DallaTia.Tests.Screens;

[Collection(nameof(ProgramRig))]
public class FillerScreenTests
{
    [Fact]
    public async Task A_folder_of_tracks_is_added_moved_and_played_with_a_double_click()
    {
        using var rig = new ProgramRig();
        var folder = Directory.CreateDirectory(Path.Combine(rig.Scratch.Folder, "filler")).FullName;
        foreach (var name in new[] { "Apple", "Berry", "Cherry" })
            Tone.Wav(Path.Combine(folder, name + ".wav"), tone: 3);

        await Ui.Await(async () =>
        {
            var (screen, window) = Shown.Screen<FillerScreen>(rig);
            var grid = screen.View.GetLogicalDescendants().OfType<DataGrid>().Single();
            Picker.Choose(folder);
            await Shown.Click(screen.View, "Add Folder");
            Assert.True(await ProgramRig.Until(() => grid.ItemsSource is List<FillerScreen.TrackRow> { Count: 3 }));
            Assert.True(Shown.Says(screen.View, "Added 3 tracks"));

            var rows = grid.ItemsSource;
            grid.SelectedItem = ((List<FillerScreen.TrackRow>)rows!)[0];
            await Shown.Click(screen.View, "Move down");
            Assert.True(await ProgramRig.Until(() => grid.ItemsSource != rows));
            Assert.Equal(["Berry", "Apple", "Cherry"], (await rig.Get<MusicLibrary>().GetTracksAsync()).Select(track => track.Title));
            Assert.Equal("Apple", ((FillerScreen.TrackRow)grid.SelectedItem!).Title);

            DataGridRow? cherry = null;
            Assert.True(await ProgramRig.Until(() => (cherry = grid.GetVisualDescendants().OfType<DataGridRow>()
                .FirstOrDefault(row => row.DataContext is FillerScreen.TrackRow { Title: "Cherry" })) is not null));
            var at = cherry!.TranslatePoint(new Point(40, cherry.Bounds.Height / 2), window)!.Value;
            for (var click = 0; click < 2; click++)
            {
                window.MouseDown(at, MouseButton.Left);
                window.MouseUp(at, MouseButton.Left);
            }
            var player = rig.Get<MusicPlayer>();
            Assert.True(await ProgramRig.Until(() => player is { IsSounding: true, Current.Title: "Cherry" }));
            Assert.Equal("♪", ((FillerScreen.TrackRow)cherry.DataContext!).Marker);
            Assert.True(Shown.Says(screen.View, "♪  Now playing: Cherry   (0:0"));
            player.TurnOff();
            Shown.Close(rig, window);
        });
    }
}

/// <summary>Screens shown as the main window shows them, and what a host does with their controls.</summary>
static class Shown
{
    /// <summary>The screen as the program registers it, in a window, with the sound engine started as
    /// the splash starts it.</summary>
    public static (T Screen, Window Window) Screen<T>(ProgramRig rig) where T : IScreen
    {
        rig.Get<IDesktopEngine>().Initialize();
        var screen = rig.Get<IEnumerable<IScreen>>().OfType<T>().Single();
        var window = new Window { Width = 1200, Height = 800, Content = screen.View };
        window.Show();
        return (screen, window);
    }

    public static void Close(ProgramRig rig, Window window)
    {
        window.Close();
        rig.Get<IDesktopEngine>().Stop();
    }

    /// <summary>A button by its text, its name or the text on its face.</summary>
    public static Button Button(Control view, string text) => view.GetLogicalDescendants().OfType<Button>().First(button =>
        button.Content as string == text || AutomationProperties.GetName(button) == text
        || button.GetLogicalDescendants().OfType<TextBlock>().Any(face => face.Text == text));

    /// <summary>Clicks once the button can be clicked: a screen's buttons wait while it loads.</summary>
    public static async Task Click(Button button)
    {
        Assert.True(await ProgramRig.Until(() => button.IsEffectivelyEnabled));
        button.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
    }

    public static Task Click(Control view, string text) => Click(Button(view, text));

    public static bool Says(Control view, string start) =>
        view.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.IsEffectivelyVisible && text.Text?.StartsWith(start) == true);

    /// <summary>The modal dialog the window opened.</summary>
    public static async Task<Window> Dialog(Window owner)
    {
        Assert.True(await ProgramRig.Until(() => owner.OwnedWindows.Count > 0));
        return owner.OwnedWindows[0];
    }

    /// <summary>The settings as the program would read them at its next start.</summary>
    public static UserSettings Saved(ProgramRig rig) => new UserSettingsStore(Path.Combine(rig.Scratch.Folder, "desktop-settings.json")).Settings;
}

/// <summary>The system's file and folder pickers, which a headless window hasn't got: the next picker
/// opened answers with the path a test chose, and any other with nothing, as if cancelled.</summary>
public class Picker : DispatchProxy, IStorageProviderFactory
{
    private static string? _next;
    private string _path = "";

    public static void Choose(string path)
    {
        // The locator's setter is left out of Avalonia's reference assemblies.
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        var bind = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
        bind.GetType().GetMethod("ToConstant")!.MakeGenericMethod(typeof(Picker)).Invoke(bind, [new Picker()]);
        _next = path;
    }

    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Picker>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        if (method!.Name == "get_Path") return new Uri(_path);
        if (method.Name == "get_Name") return Path.GetFileName(_path);
        if (method.ReturnType == typeof(bool)) return true;
        // Every other member answers a Task<T>: a picker with the chosen file or folder, the rest with nothing.
        var result = method.ReturnType.GetGenericArguments()[0];
        object? answer = null;
        if (method.Name is "OpenFilePickerAsync" or "OpenFolderPickerAsync")
        {
            var item = result.GetGenericArguments()[0];
            var items = Array.CreateInstance(item, _next is null ? 0 : 1);
            if (_next is not null)
            {
                var chosen = (Picker)Create(item, typeof(Picker));
                chosen._path = _next;
                items.SetValue(chosen, 0);
            }
            (answer, _next) = (items, null);
        }
        return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(result).Invoke(null, [answer]);
    }
}
