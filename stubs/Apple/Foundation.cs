// Stands in for Foundation from the macOS bindings: the bundle's folder, file URLs and the
// attribute that names a class for the Objective-C runtime.
namespace Foundation;

public class NSBundle
{
    public static NSBundle MainBundle { get; } = new();

    // A Mac gives the .app folder; here the program has no bundle, so its own folder stands in.
    // The BASS library resolver reads this, so it is never null and never throws.
    public string BundlePath => AppContext.BaseDirectory;
}

public class NSUrl
{
    private NSUrl(string path) => Path = path;

    public string? Path { get; }

    public static NSUrl FromFilename(string url) => new(System.IO.Path.GetFullPath(url));
}

// There is no Objective-C runtime to register with; the name is only carried.
[AttributeUsage(AttributeTargets.Class)]
public sealed class RegisterAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}
