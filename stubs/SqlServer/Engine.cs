// Stand-in for SQL Server: a small TDS server that runs statements on SQLite, for local runs and tests.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer;

internal sealed class Table(string name)
{
    public string Name { get; } = name;
    public Dictionary<string, SqlType> Types { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string? Identity { get; set; }
}

internal sealed class Result
{
    public List<(string Name, SqlType Type)>? Columns { get; set; }
    public List<object?[]> Rows { get; } = [];
    public long? Count { get; set; }
    public byte Command { get; set; }
}

internal sealed class Database : IDisposable
{
    readonly string _path = Path.Combine(Path.GetTempPath(), $"sqlserver-standin-{Guid.NewGuid():N}.db");

    public Database()
    {
        ConnectionString = new SqliteConnectionStringBuilder { DataSource = _path, Pooling = false, DefaultTimeout = 60 }.ToString();
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE [sys.extended_properties] (name nvarchar COLLATE NOCASE, value nvarchar);";
        cmd.ExecuteNonQuery();
        var properties = new Table("sys.extended_properties");
        properties.Types["name"] = properties.Types["value"] = SqlType.NVarChar;
        Tables[properties.Name] = properties;
    }

    public string ConnectionString { get; }
    public Dictionary<string, Table> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, (List<string> Params, List<List<Tok>> Body)> Procedures { get; } = new(StringComparer.OrdinalIgnoreCase);

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(ConnectionString);
        c.Open();
        return c;
    }

    public void Dispose()
    {
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            File.Delete(_path + suffix);
        }
    }
}

internal sealed class Session(Database db) : IDisposable
{
    const byte CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;
    readonly SqliteConnection _conn = db.Open();
    readonly HashSet<string> _savepoints = new(StringComparer.OrdinalIgnoreCase);
    string? _identityInsert;
    int _tranCount;
    long _rowCount;

    public bool InTransaction => _tranCount > 0;

    public void Dispose() => _conn.Dispose();

    public void Reset(bool keepTransaction)
    {
        _identityInsert = null;
        if (!keepTransaction && _tranCount > 0)
        {
            Rollback(null);
        }
    }

    public void Run(string sql, IReadOnlyDictionary<string, object?> args, List<Result> results)
    {
        var outer = _tranCount;
        try
        {
            foreach (var statement in Sql.Split(Sql.Tokenize(sql)))
            {
                Statement(Sql.Normalize(statement), args, results);
            }
        }
        catch when (outer == 0 && _tranCount > 0)
        {
            // Any error rolls back a transaction begun in this batch, unlike SQL Server, which
            // with XACT_ABORT OFF keeps it open after most statement errors.
            Rollback(null);
            throw;
        }
    }

    public void Begin()
    {
        if (_tranCount++ == 0)
        {
            Exec("BEGIN IMMEDIATE");
        }
    }

    public void Commit()
    {
        if (_tranCount == 0)
        {
            throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        }
        if (--_tranCount == 0)
        {
            Exec("COMMIT");
            _savepoints.Clear();
        }
    }

    // Returns true when the whole transaction ended, false when it went back to a savepoint.
    public bool Rollback(string? name)
    {
        // A name that is not a savepoint of this session rolls back the whole transaction here,
        // unlike SQL Server, which raises an error unless the name is that of the outermost
        // transaction.
        if (!string.IsNullOrEmpty(name) && _savepoints.Contains(name))
        {
            Exec("ROLLBACK TO " + Tok.Quote(name).Text);
            return false;
        }
        if (_tranCount == 0)
        {
            throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        }
        _tranCount = 0;
        _savepoints.Clear();
        Exec("ROLLBACK");
        return true;
    }

    public void Save(string name)
    {
        if (_tranCount == 0)
        {
            throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
        }
        Exec("SAVEPOINT " + Tok.Quote(name).Text);
        _savepoints.Add(name);
    }

    void Exec(string sql)
    {
        using var cmd = _conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    void Statement(List<Tok> t, IReadOnlyDictionary<string, object?> args, List<Result> results)
    {
        var verb = t[0].Text.ToUpperInvariant();
        if (verb is "EXEC" or "EXECUTE" && t.Count > 1 && t[1].IsName)
        {
            Execute(t[1].Name, t, args, results);
            return;
        }
        // SET NOCOUNT and SET IMPLICIT_TRANSACTIONS are accepted and ignored here, so row counts
        // are still returned and no transaction starts implicitly, unlike SQL Server.
        results.Add(verb switch
        {
            "SET" when t.Count == 4 && t[1].Is("IDENTITY_INSERT") => Done(() => IdentityInsert(t[2].Name, t[3].Is("ON"))),
            "SET" when t.Count == 3 && (t[1].Is("NOCOUNT") || t[1].Is("IMPLICIT_TRANSACTIONS")) => new Result(),
            "BEGIN" when t.Count > 1 && (t[1].Is("TRAN") || t[1].Is("TRANSACTION")) => Done(Begin),
            "COMMIT" => Done(Commit),
            "ROLLBACK" => Done(() => Rollback(t.Count > 2 ? t[2].Name : null)),
            "SAVE" when t.Count == 3 => Done(() => Save(t[2].Name)),
            "CREATE" => Done(() => Create(t)),
            "MERGE" => Merge(t, args),
            "INSERT" => InsertStatement(t, args),
            "UPDATE" => UpdateStatement(t, args),
            "DELETE" => DeleteStatement(t, args),
            "SELECT" => Query(t, args, CmdSelect, null),
            _ => throw Unsupported("statement " + Sql.Join(t)),
        });
    }

    static Result Done(Action action)
    {
        action();
        return new Result();
    }

    static SqlError Unsupported(string what)
    {
        Console.Error.WriteLine("sql stand-in: unsupported " + what);
        return new SqlError(102, $"Incorrect syntax: {what} is not supported by the SQL Server stand-in.");
    }

    Table FindTable(string name) =>
        db.Tables.TryGetValue(name, out var table) ? table : throw new SqlError(208, $"Invalid object name '{name}'.");

    void IdentityInsert(string name, bool on)
    {
        if (!db.Tables.TryGetValue(name, out var table))
        {
            throw new SqlError(1088, $"Cannot find the object \"{name}\" because it does not exist or you do not have permissions.");
        }
        if (table.Identity == null)
        {
            throw new SqlError(8106, $"Table '{name}' does not have the identity property. Cannot perform SET operation.");
        }
        if (on && _identityInsert != null && _identityInsert != table.Name)
        {
            throw new SqlError(8107, $"IDENTITY_INSERT is already ON for table 'Store.dbo.{_identityInsert}'. Cannot perform SET operation for table '{name}'.");
        }
        if (on || _identityInsert == table.Name)
        {
            _identityInsert = on ? table.Name : null;
        }
    }

    void Execute(string name, List<Tok> t, IReadOnlyDictionary<string, object?> args, List<Result> results)
    {
        if (!db.Procedures.TryGetValue(name, out var proc))
        {
            throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        }
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var arg in t.Count > 2 ? Sql.SplitCommas(t[2..]) : [])
        {
            values[arg[0].Text] = Query([Tok.Word("SELECT"), .. arg[2..]], args, CmdSelect, null).Rows[0][0];
        }
        if (proc.Params.FirstOrDefault(p => !values.ContainsKey(p)) is { } missing)
        {
            throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{missing}', which was not supplied.");
        }
        proc.Body.ForEach(statement => Statement(statement, values, results));
    }

    void Create(List<Tok> t)
    {
        if (t[1].Is("PROCEDURE") || t[1].Is("PROC"))
        {
            var asAt = Sql.Find(t, 3, "AS");
            // Only parameter names are kept, so a declared default is ignored and every parameter
            // must be supplied, unlike SQL Server.
            var parameters = Sql.SplitCommas(t[3..asAt]).Where(p => p.Count > 0).Select(p => p[0].Text).ToList();
            var body = t[(asAt + 1)..];
            body = body.Count > 1 && body[0].Is("BEGIN") && body[^1].Is("END") ? body[1..^1] : body;
            db.Procedures[t[2].Name] = (parameters, Sql.Split(body).Select(Sql.Normalize).ToList());
        }
        else if (t[1].Is("TABLE"))
        {
            CreateTable(t[2].Name, Sql.SplitCommas(t[4..Sql.Match(t, 3)]));
        }
        else
        {
            Exec(Sql.Join(t));
        }
    }

    // Keeps the SQL Server type names as declared types, drops foreign keys, and records IDENTITY columns for Insert.
    void CreateTable(string name, List<List<Tok>> items)
    {
        var table = new Table(name);
        var defs = new List<string>();
        // With foreign keys dropped, no reference is ever checked, unlike SQL Server.
        foreach (var item in items.Where(x => !x.Any(y => y.Is("FOREIGN"))))
        {
            if (item[0].Is("CONSTRAINT"))
            {
                defs.Add(Sql.Join(item));
                continue;
            }
            var i = item.Count > 2 && item[2].IsSym("(") ? Sql.Match(item, 2) + 1 : 2;
            var type = SqlType.Parse(Sql.Join(item[1..i])) ?? throw new SqlError(2715, $"Column '{item[0].Name}' has an unknown type.");
            table.Types[item[0].Name] = type;
            table.Identity = item.Any(x => x.Is("IDENTITY")) ? item[0].Name : table.Identity;
            // NOCASE folds only ASCII letters, unlike SQL Server's case-insensitive collations.
            defs.Add(Sql.Join([item[0], Tok.Word(type.Encoded), .. item[i..].Where(x => !x.Is("IDENTITY")), .. type.IsText ? [Tok.Word("COLLATE NOCASE")] : Array.Empty<Tok>()]));
        }
        Exec($"CREATE TABLE {Tok.Quote(name).Text} ({string.Join(", ", defs)})");
        db.Tables[name] = table;
    }

    Result Merge(List<Tok> t, IReadOnlyDictionary<string, object?> args)
    {
        // MERGE [T] USING (VALUES (...), ...) AS i (cols) ON 1=0 WHEN NOT MATCHED THEN INSERT (cols) VALUES (...) OUTPUT ...
        var i = t[1].Is("INTO") ? 2 : 1;
        // The ON condition and any WHEN MATCHED clause are never read, so every source row is
        // inserted, unlike SQL Server.
        var table = FindTable(t[i].Name);
        var valuesClose = Sql.Match(t, i + 2);
        var rows = Tuples(t, i + 4, valuesClose);
        var alias = t[valuesClose + 2].Text;
        var sourceClose = Sql.Match(t, valuesClose + 3);
        var source = t[(valuesClose + 4)..sourceClose].Where(x => x.IsName).Select(x => x.Name).ToList();
        var insertAt = Sql.Find(t, sourceClose + 1, "INSERT");
        var colsClose = Sql.Match(t, insertAt + 1);
        var cols = t[(insertAt + 2)..colsClose].Where(x => x.IsName).Select(x => x.Name).ToList();
        var exprClose = Sql.Match(t, colsClose + 2);
        var exprs = t[(colsClose + 3)..exprClose];
        var outputAt = Sql.Find(t, exprClose + 1, "OUTPUT");
        var output = outputAt < t.Count ? t[(outputAt + 1)..] : null;
        var merged = new Result { Count = 0, Command = CmdInsert };
        foreach (var row in rows)
        {
            var items = Sql.SplitCommas(row);
            List<Tok> Bind(List<Tok> e, bool named)
            {
                var r = new List<Tok>();
                for (var k = 0; k < e.Count; k++)
                {
                    if (e[k].Text == alias && k + 2 < e.Count && e[k + 1].IsSym("."))
                    {
                        r.AddRange([new Tok(TokenKind.Sym, "("), .. items[source.FindIndex(s => s == e[k + 2].Name)], new Tok(TokenKind.Sym, ")")]);
                        if (named && (k + 3 == e.Count || e[k + 3].IsSym(",")))
                        {
                            r.AddRange([Tok.Word("AS"), Tok.Quote(e[k + 2].Name)]);
                        }
                        k += 2;
                    }
                    else
                    {
                        r.Add(e[k]);
                    }
                }
                return r;
            }
            var one = Insert(table, [.. cols], [Bind(exprs, false)], output == null ? null : Bind(output, true), args);
            merged.Columns ??= one.Columns;
            merged.Rows.AddRange(one.Rows);
            merged.Count += one.Count;
        }
        return merged;
    }

    static List<List<Tok>> Tuples(List<Tok> t, int from, int to) => Sql.SplitCommas(t[from..to]).Select(x => x[1..^1]).ToList();

    Result InsertStatement(List<Tok> t, IReadOnlyDictionary<string, object?> args)
    {
        var i = t[1].Is("INTO") ? 2 : 1;
        var table = FindTable(t[i].Name);
        var cols = new List<string>();
        i++;
        if (i < t.Count && t[i].IsSym("("))
        {
            var close = Sql.Match(t, i);
            cols = t[(i + 1)..close].Where(x => x.IsName).Select(x => x.Name).ToList();
            i = close + 1;
        }
        List<Tok>? output = null;
        if (i < t.Count && t[i].Is("OUTPUT"))
        {
            var end = Sql.Find(t, i, "VALUES", "DEFAULT", "SELECT");
            output = t[(i + 1)..end];
            i = end;
        }
        if (i < t.Count && t[i].Is("DEFAULT"))
        {
            return Insert(table, cols, [], output, args);
        }
        if (i >= t.Count || !t[i].Is("VALUES"))
        {
            throw Unsupported("INSERT without VALUES");
        }
        return Insert(table, cols, Tuples(t, i + 1, t.Count), output, args);
    }

    Result Insert(Table table, List<string> cols, List<List<Tok>> rows, List<Tok>? output, IReadOnlyDictionary<string, object?> args)
    {
        if (table.Identity != null)
        {
            var on = _identityInsert == table.Name;
            var given = cols.Contains(table.Identity, StringComparer.OrdinalIgnoreCase);
            if (given && !on)
            {
                throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{table.Name}' when IDENTITY_INSERT is set to OFF.");
            }
            if (!given && on)
            {
                throw new SqlError(545, $"Explicit value must be specified for identity column in table '{table.Name}' either when IDENTITY_INSERT is set to ON or when a replication user is inserting into a NOT FOR REPLICATION identity column.");
            }
            if (!given)
            {
                using var cmd = _conn.CreateCommand();
                cmd.CommandText = $"SELECT MAX({Tok.Quote(table.Identity).Text}) FROM {Tok.Quote(table.Name).Text}";
                // The next identity is the current maximum plus one, so values freed by a delete
                // or rollback are reused and the declared seed and increment are ignored, unlike
                // SQL Server, which keeps its own counter.
                var next = cmd.ExecuteScalar() is long max ? max + 1 : 1;
                var values = new Dictionary<string, object?>(args, StringComparer.OrdinalIgnoreCase);
                rows = rows.Count == 0 ? [[]] : rows;
                for (var k = 0; k < rows.Count; k++)
                {
                    values["@__identity" + k] = next + k;
                    rows[k] = [.. rows[k], .. rows[k].Count > 0 ? [new Tok(TokenKind.Sym, ",")] : Array.Empty<Tok>(), new Tok(TokenKind.Param, "@__identity" + k)];
                }
                cols.Add(table.Identity);
                args = values;
            }
        }
        var columns = string.Join(", ", cols.Select(c => Tok.Quote(c).Text));
        List<Tok> sql = rows.Count == 0
            ? Sql.Tokenize($"INSERT INTO {Tok.Quote(table.Name).Text} DEFAULT VALUES")
            : [.. Sql.Tokenize($"INSERT INTO {Tok.Quote(table.Name).Text} ({columns}) VALUES"), .. rows.SelectMany((r, k) => (List<Tok>)[.. Sql.Tokenize(k == 0 ? "(" : ", ("), .. r, new Tok(TokenKind.Sym, ")")])];
        return Query(sql, args, CmdInsert, output, table);
    }

    Result UpdateStatement(List<Tok> t, IReadOnlyDictionary<string, object?> args)
    {
        // UPDATE x SET ... [OUTPUT ...] [FROM [T] AS [x]] [WHERE ...]
        var setEnd = Sql.Find(t, 3, "OUTPUT", "FROM", "WHERE");
        var assignments = Sql.SplitCommas(t[3..setEnd]).Select(a =>
        {
            var eq = a.FindIndex(x => x.IsSym("="));
            return (List<Tok>)[a[eq - 1], .. a[eq..]];
        });
        var (table, alias, output, where) = Target(t, t[1], setEnd);
        List<Tok> sql = [Tok.Word("UPDATE"), Tok.Quote(table.Name), .. alias, Tok.Word("SET")];
        sql.AddRange(assignments.SelectMany((a, k) => k == 0 ? a : [new Tok(TokenKind.Sym, ","), .. a]));
        return Query([.. sql, .. where], args, CmdUpdate, output, table);
    }

    Result DeleteStatement(List<Tok> t, IReadOnlyDictionary<string, object?> args)
    {
        // DELETE [FROM] x [OUTPUT ...] [FROM [T] AS [x]] [WHERE ...]
        var i = t[1].Is("FROM") ? 2 : 1;
        var (table, alias, output, where) = Target(t, t[i], i + 1);
        return Query([Tok.Word("DELETE"), Tok.Word("FROM"), Tok.Quote(table.Name), .. alias, .. where], args, CmdDelete, output, table);
    }

    (Table Table, List<Tok> Alias, List<Tok>? Output, List<Tok> Where) Target(List<Tok> t, Tok target, int i)
    {
        List<Tok>? output = null;
        if (i < t.Count && t[i].Is("OUTPUT"))
        {
            var end = Sql.Find(t, i, "FROM", "WHERE");
            output = t[(i + 1)..end];
            i = end;
        }
        var table = target.Name;
        var alias = new List<Tok>();
        if (i < t.Count && t[i].Is("FROM"))
        {
            table = t[i + 1].Name;
            i += 2;
            if (i < t.Count && t[i].Is("AS"))
            {
                i++;
            }
            if (i < t.Count && !t[i].Is("WHERE"))
            {
                alias = [Tok.Word("AS"), t[i++]];
            }
            if (i < t.Count && !t[i].Is("WHERE"))
            {
                throw Unsupported("a join in UPDATE or DELETE");
            }
        }
        return (FindTable(table), alias, output, t[i..]);
    }

    Result Query(List<Tok> t, IReadOnlyDictionary<string, object?> args, byte command, List<Tok>? output, Table? target = null)
    {
        var sql = new List<Tok>(t);
        List<List<Tok>> items;
        if (output != null)
        {
            var returning = output.Where((x, k) => !((x.Is("INSERTED") || x.Is("DELETED")) && k + 1 < output.Count && output[k + 1].IsSym("."))).ToList();
            returning = returning.Where((x, k) => !(x.IsSym(".") && (k == 0 || returning[k - 1].IsSym(",")))).ToList();
            sql.AddRange([Tok.Word("RETURNING"), .. returning]);
            items = Sql.SplitCommas(returning);
        }
        else
        {
            var from = t[1].Is("DISTINCT") ? 2 : 1;
            if (t.Count > from && t[from].Is("TOP"))
            {
                from = t[from + 1].IsSym("(") ? Sql.Match(t, from + 1) + 1 : from + 2;
            }
            items = command == CmdSelect ? Sql.SplitCommas(t[from..Sql.Find(t, from, "FROM")]) : [];
        }
        using var cmd = _conn.CreateCommand();
        var sqlite = Sql.ToSqlite(sql);
        cmd.CommandText = Sql.Join(sqlite);
        foreach (var p in sqlite.Where(x => x.Kind == TokenKind.Param).Select(x => x.Text).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var value = p == "@__rowcount" ? _rowCount : args.TryGetValue(p, out var v) ? v : throw new SqlError(137, $"Must declare the scalar variable \"{p}\".");
            cmd.Parameters.AddWithValue(p, value ?? DBNull.Value);
        }
        var result = new Result { Command = command };
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                var row = new object?[reader.FieldCount];
                for (var k = 0; k < row.Length; k++)
                {
                    row[k] = reader.IsDBNull(k) ? null : reader.GetValue(k);
                }
                result.Rows.Add(row);
            }
            if (reader.FieldCount > 0)
            {
                var aliases = Aliases(t, target);
                result.Columns = Enumerable.Range(0, reader.FieldCount).Select(k =>
                {
                    var item = k < items.Count ? items[k] : [];
                    var named = item.Count > 2 && item[^2].Is("AS");
                    var name = named ? item[^1].Name : item.Count == 1 && item[0].IsName ? item[0].Name : item.Count == 3 && item[1].IsSym(".") ? item[2].Name : "";
                    var type = SqlType.Parse(DeclaredType(reader, k)) ?? Infer(named ? item[..^2] : item, aliases, args) ?? FromValues(result.Rows, k);
                    return (name, type);
                }).ToList();
            }
            result.Count = reader.FieldCount > 0 ? result.Rows.Count : reader.RecordsAffected;
        }
        _rowCount = result.Count ?? 0;
        return result;
    }

    static string? DeclaredType(SqliteDataReader reader, int k)
    {
        try
        {
            return reader.GetDataTypeName(k);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    Dictionary<string, Table> Aliases(List<Tok> t, Table? target)
    {
        var map = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        if (target != null)
        {
            map[target.Name] = target;
        }
        for (var k = 0; k < t.Count; k++)
        {
            if (t[k].IsName && db.Tables.TryGetValue(t[k].Name, out var table) && k > 0 && (t[k - 1].Is("FROM") || t[k - 1].Is("JOIN")))
            {
                map[t[k].Name] = table;
                if (k + 2 < t.Count && t[k + 1].Is("AS"))
                {
                    map[t[k + 2].Name] = table;
                }
            }
        }
        return map;
    }

    // The SQL Server type of a select-list expression that is not a plain column.
    static SqlType? Infer(List<Tok> e, Dictionary<string, Table> aliases, IReadOnlyDictionary<string, object?> args)
    {
        if (e.Count == 0)
        {
            return null;
        }
        if (e[0].IsSym("(") && Sql.Match(e, 0) == e.Count - 1)
        {
            return e.Count > 2 && e[1].Is("SELECT") ? Infer(Sql.SplitCommas(e[2..Sql.Find(e, 2, "FROM")])[0], aliases, args) : Infer(e[1..^1], aliases, args);
        }
        if (e[0].Is("CASE"))
        {
            var then = Sql.Find(e, 1, "THEN");
            return then < e.Count ? Infer(e[(then + 1)..Sql.Find(e, then + 1, "WHEN", "ELSE", "END")], aliases, args) : null;
        }
        if (e.Count > 2 && e[0].Kind == TokenKind.Word && e[1].IsSym("(") && Sql.Match(e, 1) == e.Count - 1)
        {
            var inner = e[2..^1];
            return e[0].Text.ToUpperInvariant() switch
            {
                "CAST" => SqlType.Parse(Sql.Join(inner[(Sql.Find(inner, 0, "AS") + 1)..])),
                "COUNT" => SqlType.Int,
                "COUNT_BIG" => SqlType.BigInt,
                "LEN" or "DATALENGTH" => SqlType.Int,
                _ => Infer(Sql.SplitCommas(inner)[0], aliases, args),
            };
        }
        if (e.Count == 1 && e[0].Kind == TokenKind.Num)
        {
            return e[0].Text.Contains('.') ? new SqlType("decimal", 38, e[0].Text.Length - e[0].Text.IndexOf('.') - 1) : SqlType.Int;
        }
        if (e.Count == 1 && e[0].Kind == TokenKind.Str)
        {
            return SqlType.NVarChar;
        }
        if (e.Count == 1 && e[0].Kind == TokenKind.Param)
        {
            return e[0].Text.StartsWith("@@") ? SqlType.Int : args.TryGetValue(e[0].Text, out var v) && v is string ? SqlType.NVarChar : null;
        }
        var column = e.Count == 1 && e[0].IsName ? e[0].Name : e.Count == 3 && e[1].IsSym(".") ? e[2].Name : null;
        if (column == null)
        {
            return null;
        }
        if (e.Count == 3 && aliases.TryGetValue(e[0].Name, out var table))
        {
            return table.Types.GetValueOrDefault(column);
        }
        var types = aliases.Values.Select(x => x.Types.GetValueOrDefault(column)).Where(x => x != null).Distinct().ToList();
        return types.Count == 1 ? types[0] : null;
    }

    static SqlType FromValues(List<object?[]> rows, int k)
    {
        var values = rows.Select(r => r[k]).Where(v => v != null).ToList();
        return values.FirstOrDefault() switch
        {
            long => values.All(v => (long)v! is >= int.MinValue and <= int.MaxValue) ? SqlType.Int : SqlType.BigInt,
            double => new SqlType("float"),
            byte[] => new SqlType("varbinary"),
            string => SqlType.NVarChar,
            _ => SqlType.Int,
        };
    }
}
