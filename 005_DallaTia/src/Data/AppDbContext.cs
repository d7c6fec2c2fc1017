/*
 * Exposes the app's nine entity sets as properties over Set<T>() and builds the model from the
 * IEntityTypeConfiguration classes in this assembly, so each table's lengths, indexes, collations
 * and relationships are set in those classes.
 */
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;

namespace DallaTia.Data;

/// <summary>DallaTia's database schema, stored as a single SQLite file.</summary>
public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<Performer> Performers => Set<Performer>();
    public DbSet<PerformerSong> PerformerSongs => Set<PerformerSong>();
    public DbSet<CatalogSong> CatalogSongs => Set<CatalogSong>();
    public DbSet<Singer> Singers => Set<Singer>();
    public DbSet<SingerHistory> SingerHistory => Set<SingerHistory>();
    public DbSet<MusicTrack> MusicTracks => Set<MusicTrack>();
    public DbSet<Venue> Venues => Set<Venue>();
    public DbSet<Playlist> Playlists => Set<Playlist>();
    public DbSet<PlaylistSong> PlaylistSongs => Set<PlaylistSong>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        // A configuration class added to this assembly is picked up by this scan without being
        // listed here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(AppDbContext).Assembly);
    }
}
