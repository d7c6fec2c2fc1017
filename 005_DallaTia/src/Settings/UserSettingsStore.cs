using System.Text.Json;

namespace DallaTia.Settings;

/// <summary>
/// The user's own settings, kept as a small JSON file in the application
/// data folder.
/// </summary>
public class UserSettingsStore
{
    /// <summary>
    /// A folder for the user's settings to live in, in place of the application
    /// data one under their own name.
    /// </summary>
    public const string FolderVariable = "DALLATIA_SETTINGS_FOLDER";

    /// <summary>
    /// Used only for writing; Load reads with the serializer's default options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    /// <summary>
    /// Set once the unreadable file could not be moved aside. From then on Save writes nothing, so
    /// the file is left exactly as it was.
    /// </summary>
    private bool _keepFile;

    public UserSettingsStore() : this(InFolder("usersettings.json"))
    {
    }

    /// <summary>
    /// The copy has to come before Load, so a first run loads startFrom's contents instead of
    /// defaults.
    /// </summary>
    public UserSettingsStore(string path, string? startFrom = null)
    {
        _path = path;
        CopyIfNew(path, startFrom);
        Settings = Load();
    }

    /// <summary>A file in the folder the user's own settings live in - DallaTia's own one by default, or the one named in <see cref="FolderVariable"/> on this run.</summary>
    public static string InFolder(string fileName)
    {
        // An empty variable counts as unset, the same as a missing one.
        string? dir = Environment.GetEnvironmentVariable(FolderVariable);
        return Path.Combine(
            dir is { Length: > 0 }
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppIdentity.Current.DataFolderName),
            fileName);
    }

    public UserSettings Settings { get; }

    /// <summary>Set when the file was unreadable and the app
    /// started from defaults, so the window can say what happened.</summary>
    public string? LoadProblem { get; private set; }

    /// <summary>Raised after every save, whether or not the file was written.</summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Any write failure propagates to the caller.
    /// </summary>
    public void Save()
    {
        try
        {
            // Refreshed on every save, even when the file is not written. It becomes null when
            // there are no library folders.
            Settings.CatalogFolder = Settings.LibraryFolders.FirstOrDefault()?.Path;

            if (_keepFile)
                return;

            // Creates the folder so the first save on a new machine, or into a folder named by the
            // variable, can still write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(Settings, JsonOptions));
        }
        finally
        {
            // In finally, so Changed is raised on the early return and when the write throws.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }


    /// <summary>Copies <paramref name="startFrom"/> into place if there is no file there yet, and stays out of its way otherwise.</summary>
    private static void CopyIfNew(string path, string? startFrom)
    {
        // An existing file is never overwritten. A missing startFrom leaves Load to start from
        // defaults.
        if (startFrom == null || File.Exists(path)) return;
        if (!File.Exists(startFrom)) return;
        // A failed copy is ignored, so startup goes on with whatever is already at path.
        try { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.Copy(startFrom, path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }


    private UserSettings Load()
    {
        UserSettings settings;
        try
        {
            // A file holding only JSON null still yields a usable instance.
            settings = File.Exists(_path)
                ? JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_path)) ?? new UserSettings()
                : new UserSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON errors end up here; any other exception propagates out of
            // the constructor.
            SetAside();
            return new UserSettings();
        }

        // Assignments written by a later release are dropped here, so they are missing from the
        // file after the next save.
        settings.PedalAssignments.RemoveAll(assignment => !assignment.IsUnderstood);
        // Skipped once LibraryFolders has entries, so the older field cannot add a second copy of
        // the first library.
        if (settings.CatalogFolder is { } folder && settings.LibraryFolders.Count == 0)
            // Settings from before there could be more than one library still open that one.
            settings.LibraryFolders.Add(new LibraryFolder { Path = folder, Format = settings.CatalogFileNameFormat });
        return settings;

    }

    /// <summary>
    /// Puts an unreadable settings file somewhere out of the way instead of
    /// leaving it where the next run will only meet it all over again.
    /// </summary>
    /// <remarks>
    /// If the file could not even be moved - somewhere it cannot be written any
    /// more - nothing changed and nothing is saved this run either, so the user
    /// is told that too rather than finding their settings simply gone.
    /// </remarks>
    private void SetAside()
    {
        try
        {
            if (!File.Exists(_path)) return;
            // usersettings.json becomes usersettings.bad.json. If that name is taken, a stamp in
            // the form bad-yyyyMMdd-HHmmss-fff is used instead.
            string badPath = Path.ChangeExtension(_path, ".bad.json");
            if (File.Exists(badPath))
                badPath = Path.ChangeExtension(_path, $".bad-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
            // File.Move throws if the stamped name also exists, which lands in the catch below.
            File.Move(_path, badPath);
            LoadProblem = "DallaTia couldn't read its settings, so it has started with new ones.\n\nIf your licence, song folders or other settings are missing, your old settings file has been kept here:\n\n" + badPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Nothing is saved this run, so the file that could not be moved keeps its contents
            // for the next start.
            _keepFile = true;
            LoadProblem = "DallaTia couldn't read its settings, so it has started with new ones for now, and anything you change won't be saved this time. Your settings file hasn't been touched." + "\n\nPlease close DallaTia and start it again." + "\n\n" + _path;
        }
    }
}
