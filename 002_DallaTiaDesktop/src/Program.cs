/*
 * Points .NET at the app's own BASS libraries, then starts the shared desktop app with the Mac
 * engine and machine identity, and registers CoreMIDI as the MIDI input.
 */
using Avalonia;
using AppKit;
using DallaTia.Desktop.Engine;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;
using System.Reflection;
using Foundation;

namespace DallaTia.Desktop;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Turns off AppKit's check for calls made from the wrong thread.
        AppKit.NSApplication.CheckForIllegalCrossThreadCalls = false;
        // The resolver only covers P/Invokes in the assembly that holds BassEngine.
        NativeLibrary.SetDllImportResolver(typeof(BassEngine).Assembly, FindBass);

        DesktopApp.Run<MacEngine, MacMachineIdentity>(args,
            services => services.AddSingleton<IMidiInput, MacMidiInput>());
    }

    /// <summary>
    /// Loads the BASS libraries from the app's own folders; bass_fx is only
    /// loaded once bass itself has been.
    /// </summary>
    private static nint FindBass(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // A zero result for any other library lets the default search take over.
        if (name is not ("bass" or "bass_fx")) return nint.Zero;
        // bass_fx needs bass, so bass is loaded first and a missing bass stops bass_fx too.
        if (name == "bass_fx" && Load("bass") == 0) return nint.Zero;
        return Load(name);
    }

    private static nint Load(string name)
    {
        lock (Loaded)
        {
            // Only successful loads are cached, so a library that wasn't found is searched for
            // again on the next call.
            if (Loaded.TryGetValue(name, out var wanted)) return wanted;

            // The executable's own folder first, then the bundle's MonoBundle
            // and Frameworks folders.
            string contents = Path.Combine(NSBundle.MainBundle.BundlePath, "Contents");
            string[] folders = [AppContext.BaseDirectory,
                Path.Combine(contents, "MonoBundle"), Path.Combine(contents, "Frameworks")];
            foreach (var folder in folders)
            {
                // "bass" becomes libbass.dylib.
                string path = Path.Combine(folder, "lib" + name + ".dylib");
                if (!File.Exists(path))
                {
                    continue;
                }
                return Loaded[name] = NativeLibrary.Load(path);
            }
            return nint.Zero;
        }
    }

    private static readonly Dictionary<string, nint> Loaded = new();
}
