/*
 * Maps each record of a song a singer has sung, with a required song, artist and file path and an
 * optional disc.
 */
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class SingerHistoryConfiguration : IEntityTypeConfiguration<SingerHistory>
{
    public void Configure(EntityTypeBuilder<SingerHistory> builder)
    {
        // Named explicitly rather than taking the name EF Core would pick on its own.
        builder.ToTable("SingerHistory");

        builder.Property(h => h.SongName).IsRequired().HasMaxLength(300);
        builder.Property(h => h.ArtistName).IsRequired().HasMaxLength(300);
        builder.Property(h => h.DiscName).HasMaxLength(300);
        builder.Property(h => h.FilePath).IsRequired().HasMaxLength(1024);

        // Serves one singer's history in the order the songs were sung.
        builder.HasIndex(h => new { h.SingerId, h.SungAt });
        // Serves the same history in its stored Position order.
        builder.HasIndex(h => new { h.SingerId, h.Position });
    }
}
