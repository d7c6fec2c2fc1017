using DallaTia.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace DallaTia.Data.Configurations;

public class VenueConfiguration : IEntityTypeConfiguration<Venue>
{
    public void Configure(EntityTypeBuilder<Venue> builder)
    {
        // NOCASE: two venues must not collide over nothing but capitalisation.
        builder.Property(v => v.Name).IsRequired().HasMaxLength(200).UseCollation("NOCASE");

        // Unique under NOCASE, like singer and playlist names.
        builder.HasIndex(v => v.Name).IsUnique();

        // A venue knows which singers have played there, and a singer knows the venues
        // they play. The link table carries no payload; removing either a venue or a
        // singer cascades to its rows there.
        builder.HasMany<Singer>(v => v.Singers)
            .WithMany(s => s.Venues)
            .UsingEntity("SingerVenues",
                right => right
                    .HasOne(typeof(Singer)).WithMany().HasForeignKey("SingerId")
                    .OnDelete(DeleteBehavior.Cascade),
                left => left
                    .HasOne(typeof(Venue)).WithMany().HasForeignKey("VenueId")
                    .OnDelete(DeleteBehavior.Cascade),
                link => link.HasKey("VenueId", "SingerId"));
    }
}
