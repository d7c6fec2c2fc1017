/*
 * Maps playlists, each with a unique, case-insensitive name of up to 200 characters and its own
 * songs.
 */
using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class PlaylistConfiguration : IEntityTypeConfiguration<Playlist>
{
    public void Configure(EntityTypeBuilder<Playlist> builder)
    {
        // NOCASE: two playlists must not collide over nothing but capitalisation.
        builder.Property(p => p.Name).IsRequired().HasMaxLength(200).UseCollation("NOCASE");

        // Under NOCASE, "Rock" and "rock" are the same key, so the second one fails to insert.
        builder.HasIndex(p => p.Name).IsUnique();

        // Deleting a playlist deletes its PlaylistSong rows.
        builder.HasMany(p => p.Songs)
            .WithOne(s => s.Playlist)
            .HasForeignKey(s => s.PlaylistId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
