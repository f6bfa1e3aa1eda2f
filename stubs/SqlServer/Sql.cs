// Stand-in for SQL Server: a small TDS server that runs statements on SQLite, for local runs and tests.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer;

internal enum TokenKind
{
    Word,
    Quoted,
    Str,
    Num,
    Sym,
    Param,
}

internal sealed record Tok(TokenKind Kind, string Text)
{
    public string Name => Kind == TokenKind.Quoted ? Text[1..^1].Replace("]]", "]") : Text;

    public bool IsName => Kind is TokenKind.Word or TokenKind.Quoted;

    public bool Is(string word) => Kind == TokenKind.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);

    public bool IsSym(string sym) => Kind == TokenKind.Sym && Text == sym;

    public static Tok Quote(string name) => new(TokenKind.Quoted, "[" + name.Replace("]", "]]") + "]");

    public static Tok Word(string word) => new(TokenKind.Word, word);
}

internal sealed class SqlError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

// A T-SQL type name with its arguments, e.g. decimal(18,2); written as decimal_18_2 in SQLite column declarations,
// because SqliteDataReader.GetDataTypeName drops anything from the first parenthesis on.
internal sealed record SqlType(string Name, int Precision = 18, int Scale = 0)
{
    static readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase)
    {
        "int", "bigint", "smallint", "tinyint", "bit", "decimal", "numeric", "money", "smallmoney", "float", "real",
        "date", "datetime", "datetime2", "smalldatetime", "datetimeoffset", "time", "uniqueidentifier",
        "char", "varchar", "nchar", "nvarchar", "text", "ntext", "xml", "sysname", "binary", "varbinary", "image", "rowversion", "timestamp",
    };

    public static readonly SqlType Int = new("int");
    public static readonly SqlType BigInt = new("bigint");
    public static readonly SqlType NVarChar = new("nvarchar");

    public bool IsText => Name is "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" or "xml" or "sysname";

    public bool IsDateOrGuid => Name is "date" or "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" or "time" or "uniqueidentifier";

    /// <summary>
    /// datetime and smalldatetime get the datetime2 code, so clients see them as datetime2. SQL
    /// Server describes each of them as its own type.
    /// </summary>
    public byte Tds => Name switch
    {
        "int" or "bigint" or "smallint" or "tinyint" => 0x26,
        "bit" => 0x68,
        "float" or "real" => 0x6D,
        "decimal" or "numeric" => 0x6A,
        "date" => 0x28,
        "time" => 0x29,
        "datetime" or "datetime2" or "smalldatetime" => 0x2A,
        "datetimeoffset" => 0x2B,
        "uniqueidentifier" => 0x24,
        "binary" or "varbinary" or "image" or "rowversion" or "timestamp" => 0xA5,
        _ => 0xE7,
    };

    public byte Size => Name switch { "bigint" or "float" => 8, "smallint" => 2, "tinyint" => 1, _ => 4 };

    public string Encoded => Name is "decimal" or "numeric" ? $"{Name}_{Precision}_{Scale}" : Name;

    public static SqlType? Parse(string? text)
    {
        if (string.IsNullOrEmpty(text) || text is "INTEGER" or "REAL" or "TEXT" or "BLOB")
        {
            return null;
        }
        var parts = text.Split(['(', ')', ',', '_', ' '], StringSplitOptions.RemoveEmptyEntries);
        var name = parts[0].ToLowerInvariant();
        if (!_known.Contains(name))
        {
            return null;
        }
        var numbers = parts.Skip(1).Select(p => int.TryParse(p, out var n) ? n : -1).ToArray();
        // money and smallmoney columns are reported as decimal(19,4) and decimal(10,4), whereas
        // SQL Server reports them as money and smallmoney.
        return name switch
        {
            "decimal" or "numeric" => new SqlType(name, numbers.Length > 0 ? numbers[0] : 18, numbers.Length > 1 ? numbers[1] : 0),
            "money" => new SqlType("decimal", 19, 4),
            "smallmoney" => new SqlType("decimal", 10, 4),
            _ => new SqlType(name),
        };
    }
}

internal static partial class Sql
{
    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}(:\d{2}(\.\d{1,7})?)?$")]
    private static partial Regex DateTimeLiteral();

    [GeneratedRegex(@"^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$")]
    private static partial Regex GuidLiteral();

    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    static readonly HashSet<string> _starters = new(StringComparer.OrdinalIgnoreCase)
    {
        "BEGIN", "COMMIT", "ROLLBACK", "SAVE", "DELETE", "INSERT", "UPDATE", "MERGE", "EXEC", "EXECUTE", "SET", "SELECT", "CREATE",
    };

    [GeneratedRegex(@"\s+|--[^\n]*|/\*.*?\*/|(?<s>[Nn]?'(?:[^']|'')*')|(?<q>\[(?:[^\]]|\]\])*\]|""(?:[^""]|"""")*"")|(?<x>0[xX][0-9a-fA-F]*)|(?<n>\d+(?:\.\d*)?(?:[eE][-+]?\d+)?|\.\d+)|(?<p>@@?\w+)|(?<w>[\w#][\w#@$]*)|(?<y><=|>=|<>|!=|\|\||.)", RegexOptions.Singleline)]
    private static partial Regex Token();

    public static List<Tok> Tokenize(string sql) => Token().Matches(sql).Select(m =>
        m.Groups["s"].Success ? Literal(m.Value[(m.Value.IndexOf('\'') + 1)..^1].Replace("''", "'"))
        : m.Groups["q"].Success ? Tok.Quote(m.Value[0] == '[' ? m.Value[1..^1].Replace("]]", "]") : m.Value[1..^1].Replace("\"\"", "\""))
        : m.Groups["x"].Success ? new Tok(TokenKind.Num, "X'" + m.Value[2..] + "'")
        : m.Groups["n"].Success ? new Tok(TokenKind.Num, m.Value)
        : m.Groups["p"].Success ? new Tok(TokenKind.Param, m.Value)
        : m.Groups["w"].Success ? new Tok(TokenKind.Word, m.Value)
        : m.Groups["y"].Success ? new Tok(TokenKind.Sym, m.Value)
        : null).OfType<Tok>().ToList();

    // String literals that look like a datetime or a GUID are stored the way parameters are, so they compare alike.
    static Tok Literal(string value) => new(TokenKind.Str, "'" + (DateTimeLiteral().IsMatch(value)
        ? DateTime.Parse(value, CultureInfo.InvariantCulture).ToString(DateFormat, CultureInfo.InvariantCulture)
        : GuidLiteral().IsMatch(value) ? value.ToUpperInvariant() : value).Replace("'", "''") + "'");

    public static string Join(IEnumerable<Tok> tokens)
    {
        var sb = new StringBuilder();
        Tok? prev = null;
        foreach (var t in tokens)
        {
            if (prev != null && !(t.IsSym(".") || t.IsSym(",") || t.IsSym(")") || prev.IsSym(".") || prev.IsSym("(")))
            {
                sb.Append(' ');
            }
            sb.Append(t.Text);
            prev = t;
        }
        return sb.ToString();
    }

    public static IEnumerable<string> SplitGo(string script) =>
        Regex.Split(script, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(s => !string.IsNullOrWhiteSpace(s));

    // Splits a batch into statements at semicolons and, as T-SQL allows, where a new statement starts without one.
    public static List<List<Tok>> Split(List<Tok> tokens)
    {
        var result = new List<List<Tok>>();
        var current = new List<Tok>();
        var depth = 0;
        foreach (var t in tokens)
        {
            depth += t.IsSym("(") ? 1 : t.IsSym(")") ? -1 : 0;
            var creating = current.Count > 0 && current[0].Is("CREATE");
            if (depth == 0 && !creating && current.Count > 0 && (t.IsSym(";") || (t.Kind == TokenKind.Word && _starters.Contains(t.Text) && StartsStatement(t, current))))
            {
                result.Add(current);
                current = [];
            }
            if (!t.IsSym(";") || creating)
            {
                current.Add(t);
            }
        }
        if (current.Count > 0)
        {
            result.Add(current);
        }
        return result;
    }

    static bool StartsStatement(Tok t, List<Tok> current)
    {
        var prev = current[^1];
        var head = current[0];
        if (prev.Is("THEN") || prev.IsSym("(") || prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"))
        {
            return false;
        }
        return t.Text.ToUpperInvariant() switch
        {
            "SET" => !(head.Is("UPDATE") || head.Is("MERGE")),
            "SELECT" => !head.Is("INSERT"),
            _ => true,
        };
    }

    public static int Match(List<Tok> t, int open) =>
        ScopeEnd(t, open + 1) is var close && close < t.Count ? close : throw new SqlError(102, "Incorrect syntax: missing ')'.");

    public static int Find(List<Tok> t, int from, params string[] words)
    {
        var depth = 0;
        for (var i = from; i < t.Count; i++)
        {
            depth += t[i].IsSym("(") ? 1 : t[i].IsSym(")") ? -1 : 0;
            if (depth == 0 && words.Any(w => t[i].Is(w) || t[i].IsSym(w)))
            {
                return i;
            }
        }
        return t.Count;
    }

    static int ScopeEnd(List<Tok> t, int from)
    {
        var depth = 0;
        for (var i = from; i < t.Count; i++)
        {
            if (t[i].IsSym(")") && depth-- == 0)
            {
                return i;
            }
            depth += t[i].IsSym("(") ? 1 : 0;
        }
        return t.Count;
    }

    public static List<List<Tok>> SplitCommas(List<Tok> t)
    {
        var result = new List<List<Tok>>();
        for (var i = 0; i <= t.Count; i = Find(t, i, ",") + 1)
        {
            result.Add(t[i..Find(t, i, ",")]);
        }
        return result;
    }

    // T-SQL spellings that SQLite reads differently, rewritten before a statement is handled.
    public static List<Tok> Normalize(List<Tok> t)
    {
        var r = new List<Tok>(t.Count);
        for (var i = 0; i < t.Count; i++)
        {
            // Only a dbo prefix is dropped. A prefix naming any other schema stays in the
            // statement as written.
            if (t[i].IsName && i + 2 < t.Count && t[i + 1].IsSym(".") && t[i + 2].IsName && t[i].Name.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            {
                i++;
            }
            else if (t[i].Is("sys") && i + 2 < t.Count && t[i + 1].IsSym(".") && t[i + 2].IsName)
            {
                r.Add(Tok.Quote("sys." + t[i + 2].Name));
                i += 2;
            }
            else if (t[i].Is("CONVERT") && i + 1 < t.Count && t[i + 1].IsSym("("))
            {
                var close = Match(t, i + 1);
                var args = SplitCommas(t[(i + 2)..close]);
                r.AddRange([Tok.Word("CAST"), new Tok(TokenKind.Sym, "(")]);
                r.AddRange(Normalize(args[1]));
                r.Add(Tok.Word("AS"));
                r.AddRange(args[0]);
                r.Add(new Tok(TokenKind.Sym, ")"));
                i = close;
            }
            else
            {
                r.Add(t[i]);
            }
        }
        return r;
    }

    // The last rewrite before SQLite runs a statement: TOP becomes LIMIT and the T-SQL-only functions and types go.
    public static List<Tok> ToSqlite(List<Tok> t)
    {
        var r = new List<Tok>(t);
        for (var i = 0; i < r.Count; i++)
        {
            if (r[i].Is("SELECT") && i + 1 < r.Count)
            {
                var j = r[i + 1].Is("DISTINCT") ? i + 2 : i + 1;
                if (j < r.Count && r[j].Is("TOP"))
                {
                    var end = r[j + 1].IsSym("(") ? Match(r, j + 1) : j + 1;
                    var limit = r[(j + 1)..(end + 1)];
                    r.RemoveRange(j, end - j + 1);
                    r.InsertRange(ScopeEnd(r, j), [Tok.Word("LIMIT"), .. limit]);
                }
            }
            else if (r[i].IsSym("(") && i + 2 < r.Count && r[i + 1].Is("max") && r[i + 2].IsSym(")"))
            {
                r.RemoveRange(i, 3);
                i--;
            }
            else if (r[i].Is("COUNT_BIG"))
            {
                r[i] = Tok.Word("COUNT");
            }
            else if (r[i].Kind == TokenKind.Param && r[i].Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
            {
                r[i] = new Tok(TokenKind.Param, "@__rowcount");
            }
            else if (r[i].Is("CAST") && i + 1 < r.Count && r[i + 1].IsSym("("))
            {
                var close = Match(r, i + 1);
                var asAt = Find(r, i + 2, "AS");
                // A CAST to a date, time or GUID type is removed and the stored text is used as it
                // is, so no conversion or validation happens as it would in SQL Server.
                if (SqlType.Parse(Join(r[(asAt + 1)..close])) is { IsDateOrGuid: true })
                {
                    r.RemoveRange(asAt, close - asAt);
                    r.RemoveAt(i);
                }
            }
        }
        return r;
    }
}
