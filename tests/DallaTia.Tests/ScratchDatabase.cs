/*
 * ScratchDatabase gives each test its own SQLite file in a fresh temporary folder. It migrates the
 * file on construction unless told not to, hands out contexts through IDbContextFactory, and
 * deletes the folder on Dispose.
 */
using DallaTia.Data;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Tests;

/// <summary>A migrated SQLite file in a scratch folder of its own, removed afterwards.</summary>
public sealed class ScratchDatabase : IDisposable, IDbContextFactory<AppDbContext>
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder for each instance.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("dallatia-test-").FullName;
    public string FilePath => Path.Combine(Folder, "dallatia.db");

    public ScratchDatabase(bool migrate = true)
    {
        if (migrate)
        {
            using var db = CreateDbContext();
            // When migrate is false, no context is opened here, and the file is left for the
            // caller to create.
            db.Database.Migrate();
        }
    }

    public AppDbContext CreateDbContext() =>
        new(new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={FilePath};Pooling=False").Options);

    public void Dispose()
    {
        // If the folder is still in use, the IOException is swallowed and the folder is left
        // behind.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
