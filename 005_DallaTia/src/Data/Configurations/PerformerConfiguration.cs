/*
 * Maps performers: a required name of up to 200 characters, an optional singer link, and the songs
 * each one owns.
 */
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class PerformerConfiguration : IEntityTypeConfiguration<Performer>
{
    public void Configure(EntityTypeBuilder<Performer> builder)
    {
        builder.Property(p => p.SingerName).IsRequired().HasMaxLength(200);

        builder.HasIndex(p => p.SingerId);
        // Deleting a singer sets SingerId to null instead of removing the performer.
        builder.HasOne(p => p.Singer)
            .WithMany()
            .HasForeignKey(p => p.SingerId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasIndex(p => p.Position);

        // Removing a performer also deletes its PerformerSong rows.
        builder.HasMany(p => p.Songs)
            .WithOne(s => s.Performer)
            .HasForeignKey(s => s.PerformerId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
