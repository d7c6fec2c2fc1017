using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class CatalogSongConfiguration : IEntityTypeConfiguration<CatalogSong>
{
    /// <summary>
    /// Length limits come from HasMaxLength; SQLite itself does not enforce them on TEXT columns.
    /// </summary>
    public void Configure(EntityTypeBuilder<CatalogSong> builder)
    {
        builder.Property(s => s.SongName).IsRequired().HasMaxLength(300);
        builder.Property(s => s.ArtistName).IsRequired().HasMaxLength(300);
        builder.Property(s => s.DiscName).HasMaxLength(300);
        // NOCASE keeps the 0.x behaviour of treating a rescanned file with different
        // capitalisation as the same one, rather than adding a near-duplicate song.
        builder.Property(s => s.FilePath).IsRequired().HasMaxLength(1024).UseCollation("NOCASE");

        // Unique under NOCASE, so inserting a path that differs only in case fails instead of
        // adding a second row.
        builder.HasIndex(s => s.FilePath).IsUnique();
        // Search orderings: SQLite answers a song/artist match by reading the
        // index rather than scanning the table, so switching modes stays fast as the
        // catalogue grows.
        builder.HasIndex(s => new { s.ArtistName, s.SongName });
        builder.HasIndex(s => new { s.SongName, s.ArtistName });
        // Lookups by a song's album read this index instead of the whole table.
        builder.HasIndex(s => new { s.DiscName, s.SongName });

        // SearchText is required because the full-text triggers index it on every insert and
        // update.
        builder.Property(s => s.SearchText).IsRequired().HasMaxLength(2000);

        // Triggers keep the full-text search index in step with this table; EF Core
        // has to know they exist.
        builder.ToTable(t =>
        {
            // Without these declarations EF Core may write changes in ways SQLite does not allow
            // on tables that have triggers.
            t.HasTrigger("CatalogSongs_SearchInsert");
            t.HasTrigger("CatalogSongs_SearchDelete");
            t.HasTrigger("CatalogSongs_SearchUpdate");
        });
    }
}
