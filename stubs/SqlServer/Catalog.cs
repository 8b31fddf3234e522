// Part of the SQL Server stand-in (see Program.cs): one SQLite database per catalog, the T-SQL rewritten for SQLite,
// the stored procedures kept by name, and the T-SQL functions that SQLite lacks.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace StatsGenerator.Stubs;

class Column
{
    public string Name;
    public string DeclaredType;
}

class Result
{
    public List<Column> Columns;   // null for a statement that returns no rows
    public List<object[]> Rows = new();
    public long Count;
    public bool ReadOnly;
}

class Catalog
{
    const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    static readonly Dictionary<string, Catalog> catalogs = new(StringComparer.OrdinalIgnoreCase);
    static string folder;

    readonly SqliteConnection connection;
    readonly Dictionary<string, string> procedures = new(StringComparer.OrdinalIgnoreCase);

    Catalog(string path)
    {
        connection = new SqliteConnection("Data Source=" + path + ";Pooling=False");
        connection.Open();
        connection.CreateFunction("getdate", () => Iso(DateTime.Now), false);
        connection.CreateFunction("todatetime", (object value) => value == null ? null : Iso(ToDate(value)));
        connection.CreateFunction("datediff_day", (object from, object to) =>
            from == null || to == null ? (long?)null : (long)(ToDate(to).Date - ToDate(from).Date).TotalDays);
        // Only the units listed in AddTo are accepted here; SQL Server's DATEADD also takes week,
        // quarter, dayofyear, weekday and millisecond, which this stub rejects with an error.
        connection.CreateFunction("dateadd", (string unit, long number, object date) => date == null ? null : Iso(AddTo(ToDate(date), unit, number)));
        // FORMAT here always reads its value as a date string, so a number throws the conversion
        // error, unlike SQL Server's FORMAT, which formats numbers too.
        connection.CreateFunction("format", (object value, string format) =>
            value == null ? null : ToDate(value).ToString(format, CultureInfo.InvariantCulture));
        // A negative length makes Remove throw here, while SQL Server's STUFF returns NULL for it.
        connection.CreateFunction("stuff", (string text, long start, long length, string insert) =>
            text == null || start < 1 || start > text.Length ? null
                : text.Remove((int)start - 1, (int)Math.Min(length, text.Length - start + 1)).Insert((int)start - 1, insert ?? ""));
    }

    public static void Load(string dataFolder, IEnumerable<string> scripts)
    {
        folder = Path.GetFullPath(dataFolder);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        foreach (string script in scripts)
            Get(Path.GetFileName(script).Split('.')[0]).RunScript(File.ReadAllText(script));
    }

    public static Catalog Get(string name)
    {
        lock (catalogs)
        {
            if (!catalogs.TryGetValue(name, out var catalog))
                catalogs[name] = catalog = new Catalog(Path.Combine(folder, name + ".db"));
            return catalog;
        }
    }

    void RunScript(string script)
    {
        script = Regex.Replace(script, @"'(?:[^']|'')*'|--[^\r\n]*", m => m.Value.StartsWith("--") ? "" : m.Value);
        foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            // The parameter list before AS is dropped, so defaults declared there are not applied:
            // a parameter the caller leaves out fails as an undeclared variable, not with SQL
            // Server's missing-parameter error.
            var procedure = Regex.Match(batch, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+)\b.*?\bAS\b(.*)$", IC);
            if (procedure.Success)
                procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
            else if (batch.Trim().Length > 0)
                Execute(batch, new Dictionary<string, object>());
        }
    }

    public List<Result> ExecuteProcedure(string name, Dictionary<string, object> parameters)
    {
        name = Regex.Replace(name, @"^(\[?dbo\]?\.)|[\[\]]", "", RegexOptions.IgnoreCase);
        if (!procedures.TryGetValue(name, out string body))
            throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
        return Execute(body, parameters);
    }

    // Runs a T-SQL batch; parameters are matched by name without case or trailing spaces.
    public List<Result> Execute(string tsql, Dictionary<string, object> parameters)
    {
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in parameters)
            values[parameter.Key.Trim()] = parameter.Value;
        var results = new List<Result>();
        lock (connection)
        {
            var db = connection.Handle;
            string rest = ToSqlite(tsql);
            while (rest.Trim().Length > 0)
            {
                if (raw.sqlite3_prepare_v2(db, rest, out sqlite3_stmt statement, out rest) != raw.SQLITE_OK)
                    throw new InvalidOperationException(raw.sqlite3_errmsg(db).utf8_to_string());
                if (statement.IsInvalid)
                    continue;
                using (statement)
                    results.Add(Step(db, statement, values));
            }
        }
        return results;
    }

    static Result Step(sqlite3 db, sqlite3_stmt statement, Dictionary<string, object> values)
    {
        for (int i = 1; i <= raw.sqlite3_bind_parameter_count(statement); i++)
        {
            string name = raw.sqlite3_bind_parameter_name(statement, i).utf8_to_string();
            if (!values.TryGetValue(name, out object value))
                throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
            switch (value)
            {
                case null: raw.sqlite3_bind_null(statement, i); break;
                case string text: raw.sqlite3_bind_text(statement, i, text); break;
                case double real: raw.sqlite3_bind_double(statement, i, real); break;
                case decimal number when number != decimal.Truncate(number): raw.sqlite3_bind_double(statement, i, (double)number); break;
                default: raw.sqlite3_bind_int64(statement, i, Convert.ToInt64(value)); break;
            }
        }
        var result = new Result();
        int columns = raw.sqlite3_column_count(statement);
        if (columns > 0)
        {
            result.Columns = Enumerable.Range(0, columns).Select(i => new Column
            {
                Name = raw.sqlite3_column_name(statement, i).utf8_to_string(),
                DeclaredType = raw.sqlite3_column_decltype(statement, i).utf8_to_string()
            }).ToList();
        }
        int before = raw.sqlite3_total_changes(db), rc;
        while ((rc = raw.sqlite3_step(statement)) == raw.SQLITE_ROW)
        {
            result.Rows.Add(Enumerable.Range(0, columns).Select(i => raw.sqlite3_column_type(statement, i) switch
            {
                raw.SQLITE_INTEGER => (object)raw.sqlite3_column_int64(statement, i),
                raw.SQLITE_FLOAT => raw.sqlite3_column_double(statement, i),
                raw.SQLITE_TEXT => raw.sqlite3_column_text(statement, i).utf8_to_string(),
                _ => null
            }).ToArray());
        }
        if (rc != raw.SQLITE_DONE)
            throw new InvalidOperationException(raw.sqlite3_errmsg(db).utf8_to_string());
        result.ReadOnly = raw.sqlite3_stmt_readonly(statement) != 0;
        result.Count = result.ReadOnly ? result.Rows.Count : raw.sqlite3_total_changes(db) - before;
        return result;
    }

    // The T-SQL that the service and the scripts use, in SQLite's words. String literals are set aside first.
    static string ToSqlite(string tsql)
    {
        var literals = new List<string>();
        string sql = Regex.Replace(tsql, @"(?:(?<!\w)N)?'(?:[^']|'')*'", m =>
        {
            literals.Add(m.Value.TrimStart('N', 'n'));
            return "\u0001" + (literals.Count - 1) + "\u0002";
        });
        sql = Regex.Replace(sql, @"\(\s*max\s*\)", "", IC);
        sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)", "INTEGER", IC);
        sql = Regex.Replace(sql, @"\boutput\s+inserted\.(\w+)\s+(values\s*\([^;]*\))", "$2 RETURNING $1", IC);
        sql = Regex.Replace(sql, @"\bDATEDIFF\s*\(\s*day\s*,", "datediff_day(", IC);
        sql = Regex.Replace(sql, @"\bDATEADD\s*\(\s*(\w+)\s*,", "dateadd('$1',", IC);
        sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*datetime\s*,", "todatetime(", IC);
        // statements written back to back without a semicolon
        sql = Regex.Replace(sql, @"(?<=\S\s*)(?<!;\s*)\b(update|insert|delete)\b", ";$1", IC);
        return Regex.Replace(sql, "\u0001(\\d+)\u0002", m => literals[int.Parse(m.Groups[1].Value)]);
    }

    static string Iso(DateTime date) => date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only these text layouts convert; a number or other non-string value throws, while SQL
    /// Server's CONVERT to datetime also takes numbers and many more text styles.
    /// </summary>
    static DateTime ToDate(object value) => value is string text
        ? DateTime.ParseExact(text.Trim(), new[] { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyyMMdd",
            "yyyyMMdd HH:mm:ss:fff", "yyyyMMdd HH:mm:ss", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None)
        : throw new InvalidOperationException("Conversion failed when converting to datetime.");

    static DateTime AddTo(DateTime date, string unit, long number) => unit.ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => date.AddYears((int)number),
        "month" or "mm" or "m" => date.AddMonths((int)number),
        "day" or "dd" or "d" => date.AddDays(number),
        "hour" or "hh" => date.AddHours(number),
        "minute" or "mi" or "n" => date.AddMinutes(number),
        "second" or "ss" or "s" => date.AddSeconds(number),
        _ => throw new InvalidOperationException("'" + unit + "' is not a recognized dateadd option.")
    };
}
