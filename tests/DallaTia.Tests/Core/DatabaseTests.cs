using Microsoft.EntityFrameworkCore;

namespace DallaTia.Tests.Core;

public class DatabaseTests
{
    [Fact]
    public void A_fresh_database_migrates_to_every_table_and_column_the_model_maps()
    {
        using var scratch = new ScratchDatabase();
        using var db = scratch.CreateDbContext();
        Assert.Empty(db.Database.GetPendingMigrations());

        db.Database.OpenConnection();
        var connection = db.Database.GetDbConnection();
        foreach (var entity in db.Model.GetEntityTypes())
        {
            var table = entity.GetTableName()!;
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT name FROM pragma_table_info('{table}')";
            var columns = new List<string>();
            using (var reader = command.ExecuteReader())
                while (reader.Read()) columns.Add(reader.GetString(0));
            foreach (var property in entity.GetProperties())
                Assert.Contains(property.GetColumnName(), columns);
        }

        // The full-text index answers through its triggers.
        db.Database.ExecuteSqlRaw("INSERT INTO CatalogSongs (SongName, ArtistName, FilePath, SearchText) VALUES ('a', 'b', '/x.mp3', 'hello world')");
        Assert.Equal(1, db.Database.SqlQueryRaw<int>("SELECT count(*) AS Value FROM CatalogSearch WHERE CatalogSearch MATCH 'hello'").Single());
    }
}
