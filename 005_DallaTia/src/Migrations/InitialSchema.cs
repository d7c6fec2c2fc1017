/*
 * Builds the starting SQLite schema: eight tables for the catalog, filler tracks, saved singers
 * and venues, tonight's performers with their songs, and each singer's history, with their indexes
 * and a full-text table over the catalog's search words. Tables are created parents first, so
 * every foreign key names a table that already exists, and Down drops them children first. The
 * search triggers' SQL comes from CatalogService's constants, so this migration and that class
 * share one text for each trigger. The virtual table is dropped on its own in Down because it
 * isn't in the list DropTable is given.
 */
using DallaTia.Catalog;
using DallaTia.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace DallaTia.Migrations;

/// <summary>
/// The schema BreaksOnSongs starts from: breaks are still rows of their own (Kind, with SilenceMs on
/// the history), and the catalog's full-text index is kept by the triggers CatalogService drops and
/// recreates by name.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261001000000_InitialSchema")]
public class InitialSchema : Migration
{
    /// <summary>
    /// Every Id column carries the Sqlite:Autoincrement annotation, so ids come from AUTOINCREMENT
    /// and a deleted row's id isn't handed out again. Dates are stored as TEXT and booleans as
    /// INTEGER, as SQLite has no column types of its own for them.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // FilePath compares without regard to ASCII case through NOCASE, and its unique index
        // further down uses that collation, so two paths that differ only in letter case can't
        // both be stored. SearchText is the column the CatalogSearch table indexes.
        migrationBuilder.CreateTable("CatalogSongs", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            // CatalogService's raw INSERTs leave these three out.
            ArtistCommaFixed = t.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
            ArtistName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
            AudioOnly = t.Column<bool>(type: "INTEGER", nullable: true),
            DiscName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
            FilePath = t.Column<string>(type: "TEXT", maxLength: 1024, nullable: false, collation: "NOCASE"),
            LeadingSilenceEndMs = t.Column<int>(type: "INTEGER", nullable: true),
            LoudnessLufs = t.Column<double>(type: "REAL", nullable: true),
            LoudnessPeak = t.Column<double>(type: "REAL", nullable: true),
            NamesSwapped = t.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
            SearchText = t.Column<string>(type: "TEXT", maxLength: 2000, nullable: false),
            SongName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
            TrailingSilenceStartMs = t.Column<int>(type: "INTEGER", nullable: true),
            Unreadable = t.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false),
        }, constraints: t => t.PrimaryKey("PK_CatalogSongs", x => x.Id));

        // Filler tracks keep their order in Position, which gets an index of its own below, and
        // FilePath is unique without regard to case, as in CatalogSongs.
        migrationBuilder.CreateTable("MusicTracks", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            FilePath = t.Column<string>(type: "TEXT", maxLength: 1000, nullable: false, collation: "NOCASE"),
            Position = t.Column<int>(type: "INTEGER", nullable: false),
            Title = t.Column<string>(type: "TEXT", maxLength: 500, nullable: false),
        }, constraints: t => t.PrimaryKey("PK_MusicTracks", x => x.Id));

        // RequestsSingerId is nullable but gets a unique index; SQLite lets any number of rows
        // hold NULL under a unique index, so only singers that have an id must differ.
        migrationBuilder.CreateTable("Singers", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
            Name = t.Column<string>(type: "TEXT", maxLength: 200, nullable: false, collation: "NOCASE"),
            PlaysThrough = t.Column<bool>(type: "INTEGER", nullable: false),
            RequestsSingerId = t.Column<string>(type: "TEXT", maxLength: 36, nullable: true),
        }, constraints: t => t.PrimaryKey("PK_Singers", x => x.Id));

        // Name is unique without regard to ASCII case, so venues named "Pub" and "pub" can't both
        // exist.
        migrationBuilder.CreateTable("Venues", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            CreatedAt = t.Column<DateTime>(type: "TEXT", nullable: false),
            Name = t.Column<string>(type: "TEXT", maxLength: 200, nullable: false, collation: "NOCASE"),
            Tonight = t.Column<bool>(type: "INTEGER", nullable: false),
        }, constraints: t => t.PrimaryKey("PK_Venues", x => x.Id));

        migrationBuilder.CreateTable("Performers", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            IsQueue = t.Column<bool>(type: "INTEGER", nullable: false),
            NextUp = t.Column<bool>(type: "INTEGER", nullable: false),
            PlaysThrough = t.Column<bool>(type: "INTEGER", nullable: false),
            Position = t.Column<int>(type: "INTEGER", nullable: false),
            SingerId = t.Column<int>(type: "INTEGER", nullable: true),
            SingerName = t.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
        }, constraints: t =>
        {
            t.PrimaryKey("PK_Performers", x => x.Id);
            // Deleting a saved singer keeps their place in the rotation: SingerId becomes NULL and
            // the row still holds SingerName as text.
            t.ForeignKey("FK_Performers_Singers_SingerId", x => x.SingerId, "Singers", "Id", onDelete: ReferentialAction.SetNull);
        });

        // Kind has a default of 0, so an insert that leaves it out still satisfies NOT NULL.
        migrationBuilder.CreateTable("PerformerSongs", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            ArtistName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
            DiscName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
            EndMs = t.Column<int>(type: "INTEGER", nullable: true),
            FilePath = t.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
            KeyChange = t.Column<int>(type: "INTEGER", nullable: false),
            Kind = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
            PerformerId = t.Column<int>(type: "INTEGER", nullable: false),
            PlayedAt = t.Column<DateTime>(type: "TEXT", nullable: true),
            Position = t.Column<int>(type: "INTEGER", nullable: false),
            SingerId = t.Column<int>(type: "INTEGER", nullable: true),
            SingerName = t.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
            SongName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
            StartMs = t.Column<int>(type: "INTEGER", nullable: true),
        }, constraints: t =>
        {
            t.PrimaryKey("PK_PerformerSongs", x => x.Id);
            // A performer's songs are deleted along with the performer.
            t.ForeignKey("FK_PerformerSongs_Performers_PerformerId", x => x.PerformerId, "Performers", "Id", onDelete: ReferentialAction.Cascade);
            // Deleting a singer only clears SingerId on the songs they were to sing, leaving
            // SingerName in place.
            t.ForeignKey("FK_PerformerSongs_Singers_SingerId", x => x.SingerId, "Singers", "Id", onDelete: ReferentialAction.SetNull);
        });

        migrationBuilder.CreateTable("SingerHistory", t => new
        {
            Id = t.Column<int>(type: "INTEGER", nullable: false).Annotation("Sqlite:Autoincrement", true),
            ArtistName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
            DiscName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
            FilePath = t.Column<string>(type: "TEXT", maxLength: 1024, nullable: false),
            KeyChange = t.Column<int>(type: "INTEGER", nullable: false),
            Kind = t.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
            Position = t.Column<int>(type: "INTEGER", nullable: false),
            SilenceMs = t.Column<int>(type: "INTEGER", nullable: true),
            SingerId = t.Column<int>(type: "INTEGER", nullable: false),
            SongName = t.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
            SungAt = t.Column<DateTime>(type: "TEXT", nullable: true),
        }, constraints: t =>
        {
            t.PrimaryKey("PK_SingerHistory", x => x.Id);
            // History rows belong to one singer and are deleted with it; SingerId is required
            // here, unlike on PerformerSongs.
            t.ForeignKey("FK_SingerHistory_Singers_SingerId", x => x.SingerId, "Singers", "Id", onDelete: ReferentialAction.Cascade);
        });

        migrationBuilder.CreateTable("SingerVenues", t => new
        {
            VenueId = t.Column<int>(type: "INTEGER", nullable: false),
            SingerId = t.Column<int>(type: "INTEGER", nullable: false),
        }, constraints: t =>
        {
            // The composite key leads with VenueId, so it serves lookups of a venue's singers;
            // finding a singer's venues uses the separate IX_SingerVenues_SingerId index made
            // below. Each pair can be stored only once.
            t.PrimaryKey("PK_SingerVenues", x => new { x.VenueId, x.SingerId });
            t.ForeignKey("FK_SingerVenues_Singers_SingerId", x => x.SingerId, "Singers", "Id", onDelete: ReferentialAction.Cascade);
            t.ForeignKey("FK_SingerVenues_Venues_VenueId", x => x.VenueId, "Venues", "Id", onDelete: ReferentialAction.Cascade);
        });

        // Each composite index lets the rows for one owner be found and ordered together, e.g.
        // IX_PerformerSongs_PerformerId_Position finds a performer's songs already sorted by
        // Position.
        migrationBuilder.CreateIndex("IX_CatalogSongs_ArtistName_SongName", "CatalogSongs", ["ArtistName", "SongName"]);
        migrationBuilder.CreateIndex("IX_CatalogSongs_FilePath", "CatalogSongs", "FilePath", unique: true);
        migrationBuilder.CreateIndex("IX_MusicTracks_FilePath", "MusicTracks", "FilePath", unique: true);
        migrationBuilder.CreateIndex("IX_MusicTracks_Position", "MusicTracks", "Position");
        migrationBuilder.CreateIndex("IX_Performers_Position", "Performers", "Position");
        migrationBuilder.CreateIndex("IX_Performers_SingerId", "Performers", "SingerId");
        migrationBuilder.CreateIndex("IX_PerformerSongs_PerformerId_Position", "PerformerSongs", ["PerformerId", "Position"]);
        migrationBuilder.CreateIndex("IX_PerformerSongs_SingerId", "PerformerSongs", "SingerId");
        migrationBuilder.CreateIndex("IX_SingerHistory_SingerId_Position", "SingerHistory", ["SingerId", "Position"]);
        migrationBuilder.CreateIndex("IX_SingerHistory_SingerId_SungAt", "SingerHistory", ["SingerId", "SungAt"]);
        // Singer names are unique under the column's NOCASE collation, so adding "ann" fails when
        // "Ann" exists.
        migrationBuilder.CreateIndex("IX_Singers_Name", "Singers", "Name", unique: true);
        migrationBuilder.CreateIndex("IX_Singers_RequestsSingerId", "Singers", "RequestsSingerId", unique: true);
        migrationBuilder.CreateIndex("IX_SingerVenues_SingerId", "SingerVenues", "SingerId");
        migrationBuilder.CreateIndex("IX_Venues_Name", "Venues", "Name", unique: true);

        // An external-content index over CatalogSongs.SearchText, keyed by the song's Id.
        migrationBuilder.Sql("CREATE VIRTUAL TABLE CatalogSearch USING fts5(SearchText, content='CatalogSongs', content_rowid='Id');");
        // An external-content FTS5 table holds only the index, not its own copy of SearchText, so
        // nothing updates it unless these three triggers do; they run after CatalogSongs exists,
        // which CREATE TRIGGER requires.
        migrationBuilder.Sql(CatalogService.SearchInsertTrigger);
        migrationBuilder.Sql(CatalogService.SearchDeleteTrigger);
        migrationBuilder.Sql(CatalogService.SearchUpdateTrigger);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // CatalogSearch isn't in the DropTable list, so it is dropped by SQL; dropping
        // CatalogSongs later removes the triggers on it along with the table, so they need no
        // statements of their own.
        migrationBuilder.Sql("DROP TABLE CatalogSearch;");
        // The list runs children before parents, e.g. PerformerSongs before Performers and
        // Singers, so no drop leaves rows pointing at a table that is already gone.
        foreach (var table in new[] { "SingerVenues", "SingerHistory", "PerformerSongs", "Performers", "Venues", "Singers", "MusicTracks", "CatalogSongs" })
            migrationBuilder.DropTable(table);
    }
}
