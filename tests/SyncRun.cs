/*
 * Sets up one sync run for a test: a SqlServerStandIn database for store 1 and cash register 1,
 * and a HeadOfficeApi host that serves the JSON rows written to a temp file. It then writes a
 * settings file holding the database connection string and the host's URL with "/api/" appended.
 * Run invokes the SyncClient assembly's entry point with that settings path followed by any pass
 * names. Db opens contexts on the same database. Tests run one at a time, so the console
 * redirection in RuleTests and the shared entry point cannot overlap.
 */
using System.Text.Json.Nodes;
using HeadOffice;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Models;
using Stubs.SqlServer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncClient.Tests;

// Both stand-ins on free loopback ports, a settings file pointing at them, and the program run as
// Program joins it.
public sealed class SyncRun : IAsyncDisposable
{
    private readonly SqlServerStandIn _sql;

    private SyncRun(SqlServerStandIn sql, WebApplication hq, string settingsPath)
    {
        _sql = sql;
        Hq = hq;
        SettingsPath = settingsPath;
    }

    public WebApplication Hq { get; }
    public string SettingsPath { get; }

    public static async Task<SyncRun> StartAsync(string hqRows = "{}")
    {
        var sql = SqlServerStandIn.Start(0, storeId: 1, cashRegister: 1);
        var hqFile = Path.GetTempFileName();
        File.WriteAllText(hqFile, hqRows);
        // Port 0 lets the system pick a free port, and Urls.First() below reads back the address
        // actually bound.
        var hq = await HeadOfficeApi.StartAsync("http://127.0.0.1:0", hqFile);
        var settingsPath = Path.GetTempFileName();
        File.WriteAllText(settingsPath, new JsonObject
        {
            ["ConnectionStrings"] = new JsonObject { ["LocalDatabase"] = sql.ConnectionString },
            ["SyncWebApiEndpoint"] = hq.Urls.First() + "/api/",
        }.ToJsonString());
        return new SyncRun(sql, hq, settingsPath);
    }

    public static void RunProgram(params string[] args)
    {
        // Invoking the entry point through reflection wraps any exception it throws in
        // TargetInvocationException.
        typeof(SyncClient).Assembly.EntryPoint!.Invoke(null, [args]);
    }

    public void Run(params string[] pass)
    {
        RunProgram([SettingsPath, .. pass]);
    }

    public AppDbContext Db()
    {
        // Each call opens a new context that the caller disposes, so checks read the database as
        // the program left it.
        return new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlServer(_sql.ConnectionString).Options);
    }

    public string?[] HqIds(string route, string idName)
    {
        // Ids come back as strings, with null where a row lacks the field, so assertions compare
        // them as text.
        return Hq.Rows(route).Select(r => r![idName]?.ToString()).ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        await Hq.StopAsync();
        _sql.Dispose();
    }
}
