// Stands in for JetDatabaseReader's AccessReader, which reads the tables of an Access (Jet) .mdb
// file into DataTables. No such reader can be had here, so the reading is handed to mdbtools:
// mdb-tables lists the tables, mdb-schema gives each column's Access type and mdb-export the rows
// as CSV.
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JetDatabaseReader;

public sealed partial class AccessReader : IDisposable
{
    private const string IsoTime = "%Y-%m-%d %H:%M:%S";

    private readonly string _path;
    private readonly string[] _tables;

    private AccessReader(string path, string[] tables)
    {
        _path = path;
        _tables = tables;
    }

    /// <summary>
    /// Throws FileNotFoundException for a missing file and InvalidDataException for a file that
    /// isn't an Access database.
    /// </summary>
    public static AccessReader Open(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException($"{Path.GetFileName(path)} wasn't found.", path);
        var tables = Run($"{Path.GetFileName(path)} isn't an Access database.", "mdb-tables", "-1", path);
        return new(path, tables.Split('\n', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Columns are typed from the table's Access types; a NULL is DBNull, an empty text "".
    /// </summary>
    public DataTable ReadTable(string name)
    {
        // Access matches table names whatever their case, but mdb-schema wants the name as stored.
        string stored = _tables.FirstOrDefault(t => t == name)
            ?? _tables.FirstOrDefault(t => string.Equals(t, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException($"{Path.GetFileName(_path)} has no table {name}.");
        string failure = $"The table {stored} of {Path.GetFileName(_path)} couldn't be read.";

        var table = new DataTable(stored);
        var schema = Run(failure, "mdb-schema", "-T", stored, "--no-drop-table", "--no-not-null",
            "--no-default-values", "--no-not_empty", "--no-comments", "--no-indexes", "--no-relations", _path);
        foreach (Match column in SchemaColumn().Matches(schema))
        {
            table.Columns.Add(column.Groups["name"].Value, TypeOf(column.Groups["type"].Value.Trim()));
        }

        // No header: the columns come in the schema's order. ISO times, TRUE/FALSE and stripped
        // binaries leave every field readable in the invariant culture.
        var rows = Run(failure, "mdb-export", "-H", "-D", IsoTime, "-T", IsoTime, "-B", "-b", "strip", _path, stored);
        foreach (var fields in Records(rows))
        {
            table.Rows.Add(fields.Select((field, i) => Value(field, table.Columns[i].DataType)).ToArray());
        }
        return table;
    }

    // Nothing is held open: each mdbtools run opens the file itself.
    public void Dispose()
    {
    }

    private static Type TypeOf(string accessType) => accessType switch
    {
        "Boolean" => typeof(bool),
        "Byte" => typeof(byte),
        "Integer" => typeof(short),
        "Long Integer" => typeof(int),
        "Single" => typeof(float),
        "Double" => typeof(double),
        "Currency" or "Numeric" => typeof(decimal),
        "DateTime" => typeof(DateTime),
        // Text, Memo/Hyperlink, Replication ID, and OLE or binary columns, which come stripped.
        _ => typeof(string),
    };

    private static object Value(string? field, Type type) =>
        field is null || (field.Length == 0 && type != typeof(string))
            ? DBNull.Value
            : Convert.ChangeType(field, type, CultureInfo.InvariantCulture);

    /// <summary>
    /// Splits mdb-export's CSV: fields quoted with '"', quotes inside doubled, and newlines kept
    /// inside quotes. An unquoted empty field is a NULL (null); a quoted one is an empty text.
    /// </summary>
    private static IEnumerable<string?[]> Records(string csv)
    {
        var fields = new List<string?>();
        var field = new StringBuilder();
        bool inQuotes = false, quoted = false;

        string? Take()
        {
            string? value = quoted || field.Length > 0 ? field.ToString() : null;
            field.Clear();
            quoted = false;
            return value;
        }

        for (int i = 0; i < csv.Length; i++)
        {
            char c = csv[i];
            if (inQuotes)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < csv.Length && csv[i + 1] == '"') field.Append(csv[++i]);
                else inQuotes = false;
            }
            else if (c == '"') inQuotes = quoted = true;
            else if (c == ',') fields.Add(Take());
            else if (c == '\n')
            {
                fields.Add(Take());
                yield return [.. fields];
                fields.Clear();
            }
            else field.Append(c);
        }
        // mdb-export ends every row with a newline; a last row without one still counts.
        if (fields.Count > 0 || field.Length > 0 || quoted)
        {
            fields.Add(Take());
            yield return [.. fields];
        }
    }

    private static string Run(string failure, string tool, params string[] arguments)
    {
        var start = new ProcessStartInfo(tool)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            UseShellExecute = false,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        // The C locale keeps numbers' decimal points; mdbtools writes text as UTF-8 whatever the locale.
        start.Environment["LC_ALL"] = "C";

        using var process = Process.Start(start)!;
        var errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidDataException($"{failure} ({errors.Result.Trim()})");
        return output;
    }

    [GeneratedRegex(@"^\t\[(?<name>[^\]]+)\]\t+(?<type>[^(,\n]+)", RegexOptions.Multiline)]
    private static partial Regex SchemaColumn();
}
