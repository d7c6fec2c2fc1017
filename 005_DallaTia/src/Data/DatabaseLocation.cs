using DallaTia;

namespace DallaTia.Data;

/// <summary>Where DallaTia keeps its SQLite database, under the OS's standard app-data folder.</summary>
public static class DatabaseLocation
{
    /// <summary>The folder this app owns under the app-data directory
    /// (the shared program-data folder on Windows, the local-app-data folder elsewhere).</summary>
    public static string Folder =>
        Path.Combine(
            Environment.GetFolderPath(OperatingSystem.IsWindows()
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData),
            "Fabrikam Studio",
            AppIdentity.Current.DataFolderName);

    /// <summary>Full path of the SQLite database file (may not exist until initialised).</summary>
    public static string FilePath => Path.Combine(Folder, AppIdentity.Current.DatabaseFileName);

    /// <summary>A <c>Data Source=…</c> connection string, creating the folder if needed.</summary>
    public static string ConnectionString()
    {
        // The folder is created here because SQLite creates a missing database file but not its
        // missing parent directories.
        Directory.CreateDirectory(Folder);
        // The path is put in unquoted, so the connection string depends on the folder and file
        // names holding no semicolon.
        return $"Data Source={FilePath}";
    }
}
