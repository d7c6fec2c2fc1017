/*
 * Maps playlist entries, each storing the singer's name and the song's name, artist and file path
 * as required text, with the disc optional.
 */
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class PlaylistSongConfiguration : IEntityTypeConfiguration<PlaylistSong>
{
    public void Configure(EntityTypeBuilder<PlaylistSong> builder)
    {
        builder.Property(s => s.SingerName).IsRequired().HasMaxLength(200);
        builder.Property(s => s.SongName).IsRequired().HasMaxLength(300);
        builder.Property(s => s.ArtistName).IsRequired().HasMaxLength(300);
        builder.Property(s => s.DiscName).HasMaxLength(300);
        builder.Property(s => s.FilePath).IsRequired().HasMaxLength(1024);

        // Lets one playlist's entries be read already ordered by Position.
        builder.HasIndex(s => new { s.PlaylistId, s.Position });
    }
}
