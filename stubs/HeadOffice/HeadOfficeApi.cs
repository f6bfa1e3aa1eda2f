// Stand-in for head office's (HQ) web API, for local runs and tests.
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HeadOffice;

public static class HeadOfficeApi
{
    // Starts HQ on 127.0.0.1 at the url's port (0 = a free one; read app.Urls after start).
    public static async Task<WebApplication> StartAsync(string url, string? dataFile)
    {
        var uri = new Uri(url);
        if (uri.Host != "127.0.0.1" && uri.Host != "localhost")
        {
            throw new ArgumentException("The HQ stand-in listens on 127.0.0.1 only.", nameof(url));
        }
        var store = new HqStore();
        if (dataFile != null)
        {
            store.Load(File.ReadAllText(dataFile));
        }
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, uri.Port));
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        app.MapGet("/api/{**path}", (string? path, HttpRequest request) => store.Get(HqStore.Normalize(path), request.Query) is { } rows ? Json(rows) : Results.NotFound());
        app.MapPost("/api/{**path}", (string? path, HttpRequest request) => Post(store, HqStore.Normalize(path), request));
        await app.StartAsync();
        return app;
    }

    // A copy of the rows HQ holds for a route (empty when it holds none).
    public static JsonArray Rows(this WebApplication app, string route)
    {
        return app.Services.GetRequiredService<HqStore>().Rows(route);
    }

    // Puts or replaces the rows HQ holds for a route; TableUpdates then shows it as changed now.
    public static void SetRows(this WebApplication app, string route, JsonArray rows)
    {
        app.Services.GetRequiredService<HqStore>().Put(route, rows);
    }

    private static async Task<IResult> Post(HqStore store, string route, HttpRequest request)
    {
        JsonNode? body;
        try
        {
            body = await JsonNode.ParseAsync(request.Body);
        }
        catch (JsonException)
        {
            return Results.BadRequest();
        }
        switch (route.ToLowerInvariant())
        {
            case "movements/transfermovements":
                return body is JsonArray moved ? Json(store.Transfer(moved)) : Results.BadRequest();
            case "movements/correctoldkeymovements":
                if (body is not JsonArray corrected)
                {
                    return Results.BadRequest();
                }
                store.Upsert("Movements", corrected, "OldKey");
                return Json(DateTime.Now);
            case "movements/uploadmovements":
                if (body is not JsonArray uploaded)
                {
                    return Results.BadRequest();
                }
                store.Upsert("Movements", uploaded, "MovementId");
                return Json(new JsonObject { ["lastUpdate"] = DateTime.Now });
            default:
                if (body is not JsonObject row)
                {
                    return Results.BadRequest();
                }
                return store.Add(route, row)
                    ? Results.StatusCode(StatusCodes.Status201Created)
                    : Results.Text($"HQ already holds this {route} row.", statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static IResult Json(JsonNode? node)
    {
        return Results.Content(node?.ToJsonString() ?? "null", "application/json");
    }
}

internal sealed class HqStore
{
    private static readonly HashSet<string> _paging = new(StringComparer.OrdinalIgnoreCase) { "lastUpdateTime", "top", "skip" };
    private readonly object _lock = new();
    private readonly Dictionary<string, Table> _tables = new(StringComparer.OrdinalIgnoreCase);

    private sealed class Table(string name)
    {
        public string Name { get; } = name;
        public JsonArray Rows { get; set; } = new();
        public DateTime Updated { get; set; } = DateTime.Now;
    }

    public static string Normalize(string? route)
    {
        return string.Join('/', (route ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));
    }

    public void Load(string json)
    {
        var data = JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }) as JsonObject ?? throw new InvalidDataException("HQ data must be a JSON object mapping routes to rows.");
        foreach (var (route, rows) in data)
        {
            Put(route, rows as JsonArray ?? throw new InvalidDataException($"HQ data for {route} is not an array."));
        }
    }

    public void Put(string route, JsonArray rows)
    {
        var name = Normalize(route);
        lock (_lock)
        {
            _tables[name] = new Table(name) { Rows = (JsonArray)rows.DeepClone() };
        }
    }

    public JsonArray Rows(string route)
    {
        lock (_lock)
        {
            return _tables.TryGetValue(Normalize(route), out var table) ? (JsonArray)table.Rows.DeepClone() : new JsonArray();
        }
    }

    // Null (404) for a page that starts past the last row, as HQ answers.
    public JsonNode? Get(string route, IQueryCollection query)
    {
        lock (_lock)
        {
            if (route.Equals("TableUpdates", StringComparison.OrdinalIgnoreCase))
            {
                return new JsonArray(_tables.Values
                    .Select(t => (JsonNode)new JsonObject { ["tableName"] = t.Name, ["lastUpdateTime"] = t.Updated })
                    .ToArray());
            }
            if (route.EndsWith("/Ids", StringComparison.OrdinalIgnoreCase))
            {
                var owner = route[..^4];
                var idName = IdProperty(owner);
                return new JsonArray(RowsOf(owner).Select(r => Get(r, idName)?.DeepClone()).Where(id => id != null).ToArray());
            }
            IEnumerable<JsonNode?> rows = RowsOf(route);
            var since = ParseTime(query["lastUpdateTime"].FirstOrDefault());
            if (since != null)
            {
                rows = rows.Where(r => IsLater(r, since.Value));
            }
            foreach (var (key, values) in query)
            {
                var wanted = values.Where(v => !string.IsNullOrEmpty(v)).ToList();
                if (_paging.Contains(key) || wanted.Count == 0)
                {
                    continue;
                }
                rows = rows.Where(r => !TryGet(r, key, out var value) || value == null
                    || wanted.Any(w => string.Equals(Text(value), w, StringComparison.OrdinalIgnoreCase)));
            }
            if (int.TryParse(query["skip"].FirstOrDefault(), out var skip))
            {
                if (skip > 0 && skip >= rows.Count())
                {
                    return null;
                }
                rows = rows.Skip(skip);
            }
            if (int.TryParse(query["top"].FirstOrDefault(), out var top))
            {
                rows = rows.Take(top);
            }
            return new JsonArray(rows.Select(r => r?.DeepClone()).ToArray());
        }
    }

    // Stores a posted record; false when a row with its id is already held.
    public bool Add(string route, JsonObject row)
    {
        lock (_lock)
        {
            var table = TableOf(route);
            var idName = IdProperty(route);
            var id = Text(Get(row, idName));
            if (id != null && table.Rows.Any(r => string.Equals(Text(Get(r, idName)), id, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }
            table.Rows.Add(row);
            table.Updated = DateTime.Now;
            return true;
        }
    }

    // Gives the movements HQ's next keys, stores them under Movements and returns the last key.
    public int Transfer(JsonArray movements)
    {
        lock (_lock)
        {
            var table = TableOf("Movements");
            var key = table.Rows.Select(r => int.TryParse(Text(Get(r, "MovementId")), out var k) ? k : 0).DefaultIfEmpty(0).Max();
            foreach (var movement in movements.OfType<JsonObject>())
            {
                var row = (JsonObject)movement.DeepClone();
                if (Text(Get(row, "OldKey")) is null or "" or "0")
                {
                    Set(row, "oldKey", Get(row, "MovementId")?.DeepClone());
                }
                Set(row, "movementId", ++key);
                table.Rows.Add(row);
            }
            table.Updated = DateTime.Now;
            return key;
        }
    }

    // Replaces held rows with the same id, adds the others.
    public void Upsert(string route, JsonArray rows, string idName)
    {
        lock (_lock)
        {
            var table = TableOf(route);
            foreach (var row in rows.OfType<JsonObject>())
            {
                var id = Text(Get(row, idName));
                var held = id == null ? null : table.Rows.FirstOrDefault(r => string.Equals(Text(Get(r, idName)), id, StringComparison.OrdinalIgnoreCase));
                if (held != null)
                {
                    table.Rows[table.Rows.IndexOf(held)] = row.DeepClone();
                }
                else
                {
                    table.Rows.Add(row.DeepClone());
                }
            }
            table.Updated = DateTime.Now;
        }
    }

    private IEnumerable<JsonNode?> RowsOf(string route)
    {
        return _tables.TryGetValue(route, out var table) ? table.Rows : [];
    }

    private Table TableOf(string route)
    {
        var name = Normalize(route);
        if (!_tables.TryGetValue(name, out var table))
        {
            table = new Table(name);
            _tables[name] = table;
        }
        return table;
    }

    // Promotions -> PromotionId, MovementsHQR -> MovementId.
    private static string IdProperty(string route)
    {
        var name = route.Split('/')[^1];
        if (name.EndsWith("HQR", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^3];
        }
        if (name.EndsWith('s') || name.EndsWith('S'))
        {
            name = name[..^1];
        }
        return name + "Id";
    }

    private static bool IsLater(JsonNode? row, DateTime since)
    {
        var times = new[] { "ModifyTime", "LastUpdateTime" }.Select(n => ParseTime(Text(Get(row, n)))).Where(t => t != null).ToList();
        return times.Count == 0 || times.Any(t => t > since);
    }

    private static bool TryGet(JsonNode? row, string name, out JsonNode? value)
    {
        if (row is JsonObject obj)
        {
            foreach (var (key, node) in obj)
            {
                if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase))
                {
                    value = node;
                    return true;
                }
            }
        }
        value = null;
        return false;
    }

    private static JsonNode? Get(JsonNode? row, string name)
    {
        return TryGet(row, name, out var value) ? value : null;
    }

    private static void Set(JsonObject row, string name, JsonNode? value)
    {
        var key = row.Select(p => p.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        row[key] = value;
    }

    private static string? Text(JsonNode? node)
    {
        if (node == null)
        {
            return null;
        }
        return node.GetValueKind() == JsonValueKind.String ? node.Deserialize<string>() : node.ToJsonString();
    }

    private static DateTime? ParseTime(string? text)
    {
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : null;
    }
}
