/*
 * Maps a performer's songs, each with its own copy of the song, artist, disc and file path, plus
 * an optional singer.
 */
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class PerformerSongConfiguration : IEntityTypeConfiguration<PerformerSong>
{
    public void Configure(EntityTypeBuilder<PerformerSong> builder)
    {
        builder.Property(s => s.SongName).IsRequired().HasMaxLength(300);
        builder.Property(s => s.ArtistName).IsRequired().HasMaxLength(300);
        builder.Property(s => s.DiscName).HasMaxLength(300);
        builder.Property(s => s.FilePath).IsRequired().HasMaxLength(1024);

        // Lets one performer's songs be read already in Position order from this index.
        builder.HasIndex(s => new { s.PerformerId, s.Position });

        builder.Property(s => s.SingerName).HasMaxLength(200);
        // When the singer is deleted, SingerId becomes null while the stored SingerName stays.
        builder.HasOne(s => s.Singer)
            .WithMany()
            .HasForeignKey(s => s.SingerId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
