/*
 * Adds playlists with their ordered songs, a nullable modified time and two more orderings on the
 * catalog, and a start, an end and a checked flag for each filler track's sound. Down undoes each
 * step: the child table goes before Playlists, and the indexes and columns are removed by the
 * names Up gave them.
 */
using DallaTia.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DallaTia.Migrations;

/// <summary>
/// What the code uses beyond BreaksOnSongs: playlists, the catalog's modified time and two more
/// search orderings, and where each filler track's sound starts and ends.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261101000000_PlaylistsAndTrackSilence")]
public class PlaylistsAndTrackSilence : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable("Playlists", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            Name = t.Column<string>(type: "TEXT", maxLength: 200, nullable: false, collation: "NOCASE"),
        }, constraints: t => t.PrimaryKey("PK_Playlists", x => x.Id));

        migrationBuilder.CreateTable("PlaylistSongs", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            ArtistName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
            DiscName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
            FilePath = t.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
            PlaylistId = t.Column<int>(type: "INTEGER", nullable: false),
            Position = t.Column<int>(type: "INTEGER", nullable: false),
            SingerName = t.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
            SongName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
        }, constraints: t =>
        {
            t.PrimaryKey("PK_PlaylistSongs", x => x.Id);
            // Deleting a playlist deletes its songs; PlaylistSongs has no key to the catalog or to
            // Singers, and its names are text of its own.
            t.ForeignKey("FK_PlaylistSongs_Playlists_PlaylistId", x => x.PlaylistId, "Playlists", "Id", onDelete: ReferentialAction.Cascade);
        });

        // Playlist names are unique under NOCASE, so "Friday" and "friday" can't both be saved.
        migrationBuilder.CreateIndex("IX_Playlists_Name", "Playlists", "Name", unique: true);
        migrationBuilder.CreateIndex("IX_PlaylistSongs_PlaylistId_Position", "PlaylistSongs", ["PlaylistId", "Position"]);

        // Rows already in the catalog get NULL here, since the column is nullable and has no
        // default.
        migrationBuilder.AddColumn<DateTime>("ModifiedAt", "CatalogSongs", type: "TEXT", nullable: true);
        // With these two, the catalog can be read in order by song then artist, or by disc then
        // song, as well as by artist then song through the first index.
        migrationBuilder.CreateIndex("IX_CatalogSongs_SongName_ArtistName", "CatalogSongs", ["SongName", "ArtistName"]);
        migrationBuilder.CreateIndex("IX_CatalogSongs_DiscName_SongName", "CatalogSongs", ["DiscName", "SongName"]);

        migrationBuilder.AddColumn<int>("StartMs", "MusicTracks", type: "INTEGER", nullable: true);
        migrationBuilder.AddColumn<int>("EndMs", "MusicTracks", type: "INTEGER", nullable: true);
        // SQLite adds a NOT NULL column only with a non-null default, so existing tracks start
        // with SilenceChecked false, while StartMs and EndMs stay NULL.
        migrationBuilder.AddColumn<bool>("SilenceChecked", "MusicTracks", type: "INTEGER", nullable: false, defaultValue: false);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable("PlaylistSongs");
        migrationBuilder.DropTable("Playlists");
        migrationBuilder.DropIndex("IX_CatalogSongs_SongName_ArtistName", "CatalogSongs");
        migrationBuilder.DropIndex("IX_CatalogSongs_DiscName_SongName", "CatalogSongs");
        migrationBuilder.DropColumn("ModifiedAt", "CatalogSongs");
        migrationBuilder.DropColumn("StartMs", "MusicTracks");
        migrationBuilder.DropColumn("EndMs", "MusicTracks");
        migrationBuilder.DropColumn("SilenceChecked", "MusicTracks");
    }
}
