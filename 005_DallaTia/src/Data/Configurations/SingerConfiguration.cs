using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class SingerConfiguration : IEntityTypeConfiguration<Singer>
{
    public void Configure(EntityTypeBuilder<Singer> builder)
    {
        // NOCASE for the same reason as playlists and venues.
        builder.Property(s => s.Name).IsRequired().HasMaxLength(200).UseCollation("NOCASE");

        // With NOCASE, "Ann" and "ann" count as the same singer and the second insert fails.
        builder.HasIndex(s => s.Name).IsUnique();

        // The requests service's id, so synced singers stay matched. Null for singers
        // entered on this machine.
        builder.Property(s => s.RequestsSingerId).HasMaxLength(36);
        // SQLite treats NULLs as distinct in a unique index, so any number of locally entered
        // singers may share a null here.
        builder.HasIndex(s => s.RequestsSingerId).IsUnique();

        // Deleting a singer deletes their whole history.
        builder.HasMany(s => s.History)
            .WithOne(h => h.Singer)
            .HasForeignKey(h => h.SingerId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
