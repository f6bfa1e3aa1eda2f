// Stand-in for SQL Server: a small TDS server that runs statements on SQLite, for local runs and tests.
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using Models;

namespace Stubs.SqlServer;

internal static class Schema
{
    public static string CreateScript()
    {
        using var context = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>().UseSqlServer("Server=.").Options);
        return context.Database.GenerateCreateScript();
    }
}

internal static class Program
{
    // dotnet run --project stubs/SqlServer -- --port 14330 --store-id 1 --cash-register 1 [--data rows.sql]
    static int Main(string[] args)
    {
        string? Arg(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var port = int.Parse(Arg("--port") ?? "14330");
        using var server = SqlServerStandIn.Start(port, int.Parse(Arg("--store-id") ?? "1"), int.Parse(Arg("--cash-register") ?? "1"), Arg("--data"));
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}; connection string: {server.ConnectionString}");
        var stop = new ManualResetEventSlim();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => Stop(c, stop));
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => Stop(c, stop));
        stop.Wait();
        return 0;
    }

    static void Stop(PosixSignalContext context, ManualResetEventSlim stop)
    {
        context.Cancel = true;
        stop.Set();
    }
}
