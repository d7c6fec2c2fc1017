using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace DallaTia.Migrations
{
    /// <inheritdoc />
    public partial class BreaksOnSongs : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // 1. Songs can now also rest before and after themselves.
            foreach (string table in new[] { "SingerHistory", "PerformerSongs" })
            {
                migrationBuilder.AddColumn<int>("BreakAfter", table, type: "INTEGER", nullable: false, defaultValue: 0);
                migrationBuilder.AddColumn<int>("BreakAfterMs", table, type: "INTEGER", nullable: true);
                migrationBuilder.AddColumn<int>("BreakBefore", table, type: "INTEGER", nullable: false, defaultValue: 0);
                migrationBuilder.AddColumn<int>("BreakBeforeMs", table, type: "INTEGER", nullable: true);
            }

            // 2. Each break item becomes an attribute of a real song on its list: of the song
            // before it where there is one, otherwise of the song after it. Breaks with no song
            // on either side are dropped.
            migrationBuilder.Sql(MoveItemsOntoSongs("SingerHistory", "SingerId", "SilenceMs"));
            // On PerformerSongs the break length is read from EndMs, which is kept afterwards.
            migrationBuilder.Sql(MoveItemsOntoSongs("PerformerSongs", "PerformerId", "EndMs"));
            // Kind is dropped only after both moves, since the SQL above still reads it.
            migrationBuilder.DropColumn(name: "Kind", table: "SingerHistory");
            migrationBuilder.DropColumn(name: "SilenceMs", table: "SingerHistory");
            migrationBuilder.DropColumn(name: "Kind", table: "PerformerSongs");
        }

        /// <summary>
        /// Builds the SQL that moves a list's break items onto the neighbouring songs (Kind 0) of
        /// the same list and then deletes the items. Several breaks landing on one song are merged:
        /// kind 2 wins over kind 3, which wins over the rest; the length is the sum of the lengths,
        /// or null when any of them is of kind 2 or of kind 3 without a length.
        /// </summary>
        private static string MoveItemsOntoSongs(string table, string list, string length)
        {
            // Subquery for the nearest song (Kind 0) on the same list as break item i, ranked by
            // Position and then Id so items sharing a Position still have a strict order. "<" with
            // DESC finds the song before; ">" with ASC finds the song after. It yields null when
            // no such song exists.
            string songNear(string comparison, string order) =>
                $"(SELECT s.\"Id\" FROM \"{table}\" s\n" +
                $"  WHERE s.\"{list}\" = i.\"{list}\" AND s.\"Kind\" = 0\n" +
                $"    AND (s.\"Position\" {comparison} i.\"Position\" OR (s.\"Position\" = i.\"Position\" AND s.\"Id\" {comparison} i.\"Id\"))\n" +
                $"  ORDER BY s.\"Position\" {order}, s.\"Id\" {order} LIMIT 1)";

            // Every break matched to one song collapses into one row. Kind 2 outranks 3, and
            // anything else becomes 1. Example: breaks of 1000 ms and 2500 ms (kinds 1 and 3) on
            // one song give kind 3 with 3500 ms. A kind-2 break, or a kind-3 break with no length,
            // makes the length null.
            string move(string kind, string ms, string songColumn, string match) =>
                $"UPDATE \"{table}\" AS song SET \"{kind}\" = b.Kind, \"{ms}\" = b.Ms\n" +
                $"FROM (\n" +
                $"  SELECT t.{songColumn} AS Id,\n" +
                $"    CASE WHEN MAX(t.Kind = 2) = 1 THEN 2\n" +
                $"         WHEN MAX(t.Kind = 3) = 1 THEN 3\n" +
                $"         ELSE 1 END AS Kind,\n" +
                $"    CASE WHEN MAX(t.Kind = 2) = 1 OR MAX(t.Kind = 3 AND t.Ms IS NULL) = 1 THEN NULL\n" +
                $"         ELSE SUM(COALESCE(t.Ms, 0)) END AS Ms\n" +
                $"  FROM (\n" +
                $"    SELECT i.\"Kind\" AS Kind, i.\"{length}\" AS Ms, {songNear("<", "DESC")} AS Before, {songNear(">", "ASC")} AS After\n" +
                $"    FROM \"{table}\" i WHERE i.\"Kind\" <> 0\n" +
                $"  ) t\n" +
                $"  WHERE {match}\n" +
                $"  GROUP BY t.{songColumn}\n" +
                $") b\n" +
                $"WHERE song.\"Id\" = b.Id;";

            // BreakAfter runs first and takes every break with a song before it. BreakBefore takes
            // only breaks with no song before, so each break lands on exactly one song. The DELETE
            // must come last because both updates read the break rows.
            return
                move("BreakAfter", "BreakAfterMs", "Before", "t.Before IS NOT NULL") + "\n" +
                move("BreakBefore", "BreakBeforeMs", "After", "t.Before IS NULL AND t.After IS NOT NULL") + "\n" +
                $"DELETE FROM \"{table}\" WHERE \"Kind\" <> 0;";
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Restored rows all get Kind 0, so every remaining row reads as a song again.
            migrationBuilder.AddColumn<int>(
                name: "Kind",
                table: "SingerHistory",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "SilenceMs",
                table: "SingerHistory",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Kind",
                table: "PerformerSongs",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // Breaks are not turned back into items; they are dropped with their columns.
            foreach (string table in new[] { "SingerHistory", "PerformerSongs" })
            {
                migrationBuilder.DropColumn(name: "BreakAfter", table: table);
                migrationBuilder.DropColumn(name: "BreakAfterMs", table: table);
                migrationBuilder.DropColumn(name: "BreakBefore", table: table);
                migrationBuilder.DropColumn(name: "BreakBeforeMs", table: table);
            }
        }
    }
}
