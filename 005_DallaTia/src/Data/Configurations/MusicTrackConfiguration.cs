using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class MusicTrackConfiguration : IEntityTypeConfiguration<MusicTrack>
{
    public void Configure(EntityTypeBuilder<MusicTrack> builder)
    {
        builder.Property(t => t.Title).IsRequired().HasMaxLength(500);
        // NOCASE matches the 0.x file-path lookups, so a rescanned file with different
        // capitalisation is recognised as the same track rather than added twice.
        builder.Property(t => t.FilePath).IsRequired().HasMaxLength(1000).UseCollation("NOCASE");

        // Unique under the NOCASE collation, so the same file at different capitalisation cannot
        // be stored twice.
        builder.HasIndex(t => t.FilePath).IsUnique();
        builder.HasIndex(t => t.Position);
    }
}
