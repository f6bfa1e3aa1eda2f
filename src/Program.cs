using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using SyncClient;
using Models;
using Microsoft.EntityFrameworkCore;

class Program
{
    /// <summary>
    /// Runs a single sync pass and exits; no loop or scheduling happens here. An optional second
    /// argument after the settings file picks the pass: out (default, outbound POS sync), in
    /// (inbound sync), images (product images) or articles (article sync).
    /// </summary>
    static void Main(string[] args)
    {
        // Cargar configuración desde appsettings.json (puedes pasar otro archivo por parámetro)

        string directoryPath = @"C:\Sync\Configurations\";

        string jsonFileName = "appsettings.json";


        // With an argument, the file name is resolved under the fixed configuration folder;
        // without one, appsettings.json is read from the current working directory, not the
        // executable's folder.
        string jsonFile = args.Length > 0 ? args[0] : jsonFileName;


        var fullPath = args.Length > 0
            ? Path.Combine(directoryPath, jsonFile)
            : Path.Combine(Directory.GetCurrentDirectory(), jsonFileName);

        // A missing file only prints a message and returns, so the process still exits with code
        // 0.
        if (!File.Exists(fullPath))
        {
            Console.WriteLine("Configuration file not found: " + fullPath);
            return;
        }

        // Base path and file name are split back out of fullPath so a rooted argument still
        // resolves correctly.
        var configuration = new ConfigurationBuilder()
            .SetBasePath(Path.GetDirectoryName(fullPath))
            .AddJsonFile(Path.GetFileName(fullPath), optional: false, reloadOnChange: true)
            .Build();

        // Configurar NLog desde appsettings.json
        NLog.LogManager.Configuration = new NLogLoggingConfiguration(configuration.GetSection("NLog"));

        // Crear servicios y configurar DI
        var services = new ServiceCollection();
        ConfigureServices(services, configuration);

        using (var provider = services.BuildServiceProvider())
        {
            var syncClient = provider.GetRequiredService<SyncClient.SyncClient>();
            // Wait blocks Main until the pass finishes; a failure surfaces as an
            // AggregateException wrapping the real error.
            var pass = (args.Length > 1 ? args[1] : "out") switch
            {
                "in" => syncClient.StartSyncIn(),
                "images" => syncClient.SyncInProductImagesPOS(),
                "articles" => syncClient.SynchronizeAsync(configuration["SyncWebApiEndpoint"]!),
                _ => syncClient.SyncOutPos(),
            };
            pass.Wait();

        }
    }

    private static void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // Obtener la cadena de conexión desde appsettings.json
        var connectionString = configuration.GetConnectionString("LocalDatabase");

        // Si se configura correctamente, agregar SQL Server DB Context
        if (connectionString == null)
        {
            throw new Exception("Cannot find database connection string 'LocalDatabase' in appsettings.json");
        }
        // Commands get 300 seconds instead of EF Core's default, leaving room for large sync
        // queries.
        services.AddSqlServer<Models.AppDbContext>(connectionString, options => options.CommandTimeout(300));


        // Agregar servicios con constructores principales
        services.AddAutoMapper(typeof(AutomapperProfile).Assembly);
        services.AddSingleton<IConfiguration>(configuration);


        // Registrar SyncClient antes de usarlo en BuildServiceProvider()
        services.AddSingleton<SyncClient.SyncClient>();

        // Agregar logging y capturar logs con NLog
        services.AddLogging(loggingBuilder =>
        {
            // Removes the default console providers so output goes only through NLog at
            // Information and above.
            loggingBuilder.ClearProviders();
            loggingBuilder.SetMinimumLevel(LogLevel.Information);
            loggingBuilder.AddNLog(configuration);
        });
    }

}
