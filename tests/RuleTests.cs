/*
 * Checks the rules the passes depend on: how settings errors surface, how table update records
 * decide which tables reload, how one failing table is kept apart from the rest, incremental
 * loads, the company, cluster and register filters on head office rows, and paging through large
 * downloads. It uses the same SyncRun setup as the pass tests.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using Entities.Entities;
using HeadOffice;

namespace SyncClient.Tests;

// The rules and error paths the passes rest on.
public class RuleTests
{
    [Fact]
    public void SettingsErrorsStopTheProgramWithTheirMessage()
    {
        // A missing settings file is reported by printing to the console rather than by an
        // exception, so the console output is captured to read the message.
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            SyncRun.RunProgram("/no/such/settings.json");
        }
        finally
        {
            // Restoring the writer in finally keeps a failed call from leaving the console
            // redirected for later tests.
            Console.SetOut(console);
        }
        Assert.Equal("Configuration file not found: /no/such/settings.json", output.ToString().Trim());

        var settings = Path.GetTempFileName();
        File.WriteAllText(settings, """{ "SyncWebApiEndpoint": "http://127.0.0.1:1/api/" }""");
        // Exceptions thrown inside Main reach the test wrapped in TargetInvocationException,
        // because RunProgram calls the entry point through reflection. The real message is on
        // InnerException.
        var error = Assert.Throws<TargetInvocationException>(() => SyncRun.RunProgram(settings));
        Assert.Equal("Cannot find database connection string 'LocalDatabase' in appsettings.json", error.InnerException!.Message);

        // The connection string is checked before the endpoint. A file with only the endpoint
        // fails on the connection string, and a file with only the connection string fails on the
        // endpoint.
        File.WriteAllText(settings, """{ "ConnectionStrings": { "LocalDatabase": "Server=127.0.0.1,1;Encrypt=False" } }""");
        error = Assert.Throws<TargetInvocationException>(() => SyncRun.RunProgram(settings));
        Assert.Equal("SyncWebApiEndpoint not configured in appsettings.json", error.InnerException!.Message);
    }

    [Fact]
    public async Task TableUpdatesDecideWhichTablesLoadAndUnflaggedTablesKeepTheirRows()
    {
        await using var run = await SyncRun.StartAsync("""
        {
          "Stores": [ { "storeId": 1, "companyId": 3 } ],
          "BarcodeTypes": [ { "barcodeTypeId": 1 } ],
          "TileMenuStyles": [ { "tileMenuStyleId": 1 } ]
        }
        """);
        run.Run("in");
        using (var db = run.Db())
        {
            // The local CompanyId is changed to 9 so the second run shows whether Stores was
            // reloaded. Keeping 9 means it was not.
            db.Set<Store>().Single().CompanyId = 9;
            await db.SaveChangesAsync();
        }
        // Head office gains a second barcode type between runs, and the second run is expected to
        // pick it up.
        run.Hq.SetRows("BarcodeTypes", JsonNode.Parse("""[ { "barcodeTypeId": 1 }, { "barcodeTypeId": 2 } ]""")!.AsArray());

        run.Run("in");

        using var check = run.Db();
        Assert.Equal([1, 2], check.Set<BarcodeType>().Select(x => x.BarcodeTypeId).OrderBy(x => x));
        Assert.Equal(9, check.Set<Store>().Single().CompanyId);
        // TileMenuStyles still has its single row from the first run, so a table that is not
        // reloaded keeps its rows rather than being emptied.
        Assert.Single(check.TileMenuStyles);
    }

    [Fact]
    public async Task AFailedTableStaysQueuedAndLaterTablesStillLoad()
    {
        // HQ answers BarcodeTypes with a row the client cannot read, and sends an order movement
        // again with the serial number the store already holds, so that save fails.
        await using var run = await SyncRun.StartAsync("""
        {
          "BarcodeTypes": [ { "barcodeTypeId": "x" } ],
          "Banks": [ { "bankId": 1 } ],
          "Movements/OrderMovements": [ { "movementId": 5, "modifyTime": "2026-02-01T00:00:00", "movementSns": [ { "movementSnId": 50, "movementId": 5 } ] } ],
          "DeliveryDocuments": [ { "deliveryDocumentId": 1 } ]
        }
        """);
        using (var db = run.Db())
        {
            // The local movement already holds serial 50. Head office resends it with a later
            // modifyTime and the same serial id, which makes that save fail.
            db.Movements.Add(new Movement { MovementId = 5, ModifyTime = new DateTime(2026, 1, 1), MovementSns = { new MovementSn { MovementSnId = 50 } } });
            await db.SaveChangesAsync();
        }

        run.Run("in");

        using var check = run.Db();
        // Table names in TableUpdates are lower case. Banks loaded, so it is recorded.
        // BarcodeTypes failed on the unreadable id, so it is left unrecorded.
        Assert.Contains("banks", check.TableUpdates.Select(x => x.TableName));
        Assert.DoesNotContain("barcodetypes", check.TableUpdates.Select(x => x.TableName));
        // Delivery documents come after the failed tables and still load.
        Assert.Equal([1], check.DeliveryDocuments.Select(x => x.DeliveryDocumentId));
    }

    [Fact]
    public async Task IncrementalLoadsFetchWhatChangedAndKeepWhatHeadOfficeDidNotResend()
    {
        // HQ answers the exclusions with a row the client cannot read, so that request fails.
        await using var run = await SyncRun.StartAsync("""
        {
          "Layouts": [ { "layoutId": 1, "lastUpdateTime": "2026-03-01T00:00:00" } ],
          "StoreLayouts": [ { "storeLayoutId": 1, "lastUpdateTime": "2026-02-01T00:00:00" } ],
          "Promotions": [ { "promotionId": 1 } ],
          "PromotionDetailsExcluded": [ { "promotionDetailExcludedId": "x" } ],
          "DeliveryDocuments": [ { "deliveryDocumentId": 1, "lastUpdateTime": "2026-02-01T00:00:00" } ],
          "DeliveryDocumentDetails": [ { "deliveryDocumentDetailsId": 11, "deliveryDocumentId": 1 } ],
          "ProductContainers": [ { "productContainerId": 2, "modifyTime": "2026-03-01T00:00:00",
            "productContainerDetails": [ { "productContainerDetailId": 20, "productContainerId": 2 } ] } ]
        }
        """);
        using (var db = run.Db())
        {
            // The local layout's LastUpdateTime already matches head office's, which gives the
            // incremental layout load a starting point.
            db.Layouts.Add(new Layout { LastUpdateTime = new DateTime(2026, 3, 1) });
            db.Promotions.Add(new Promotion { PromotionId = 1 });
            // The exclusion request fails, so this local exclusion row must survive rather than be
            // cleared.
            db.PromotionDetailsExcluded.Add(new PromotionDetailsExcluded { PromotionId = 1 });
            // The EntranceGoods timestamp is older than head office's delivery document, which
            // makes that document's details count as changed.
            db.IntegrationTimestamps.Add(new IntegrationTimestamp { IntegrationTimestampId = 1, Partner = "IPOS", EntityName = "EntranceGoods", Timestamp = new DateTime(2026, 1, 1) });
            db.DeliveryDocuments.Add(new DeliveryDocument { DeliveryDocumentId = 1, LastUpdateTime = new DateTime(2026, 1, 1) });
            // Container 1 exists only locally and head office sends only container 2. Both detail
            // sets are expected to remain, because the incremental load keeps what head office did
            // not resend.
            db.ProductContainers.Add(new ProductContainer { ProductContainerId = 1, ModifyTime = new DateTime(2026, 2, 1) });
            db.ProductContainerDetails.Add(new ProductContainerDetail { ProductContainerDetailId = 10, ProductContainerId = 1 });
            await db.SaveChangesAsync();
        }

        run.Run("in");

        using var check = run.Db();
        Assert.Equal([1], check.StoreLayouts.Select(x => x.StoreLayoutId));
        Assert.Single(check.PromotionDetailsExcluded);
        Assert.Equal([11], check.DeliveryDocumentDetails.Select(x => x.DeliveryDocumentDetailsId));
        Assert.Equal([10, 20], check.ProductContainerDetails.Select(x => x.ProductContainerDetailId).OrderBy(x => x));
    }

    [Fact]
    public async Task CompanyClusterAndRegisterFiltersReachHeadOffice()
    {
        // Store 1 is in company 3 and in cluster 5. P1 matches both. P2 has another company, P3
        // names cluster 6, which does not contain store 1, and P4 names register 2, while SyncRun
        // configures register 1.
        await using var run = await SyncRun.StartAsync("""
        {
          "Stores": [ { "storeId": 1, "companyId": 3 } ],
          "ClusterCategories": [ { "clusterCategoryId": 1, "code": "DST" } ],
          "StoreClusters": [ { "storeClusterId": 5, "clusterCategoryId": 1 } ],
          "StoreClusterDetails": [ { "storeClusterDetailId": 1, "storeClusterId": 5, "storeId": 1 } ],
          "Products": [
            { "productId": "P1", "companyId": 3, "distributionStoreClusterId": 5 },
            { "productId": "P2", "companyId": 4 },
            { "productId": "P3", "distributionStoreClusterId": 6 },
            { "productId": "P4", "cashRegister": 2 } ]
        }
        """);

        run.Run("in");

        using var check = run.Db();
        Assert.Equal(["P1"], check.Products.Select(x => x.ProductId));
    }

    [Fact]
    public async Task PagingReadsEveryPageAndEndsQuietlyOnNotFound()
    {
        // 2000 contacts are seeded so the download has to span more than one page.
        var contacts = new JsonArray(Enumerable.Range(1, 2000).Select(i => (JsonNode)new JsonObject { ["contactCode"] = $"C{i}", ["contactId"] = i }).ToArray());
        await using var run = await SyncRun.StartAsync(new JsonObject { ["contacts/download"] = contacts }.ToJsonString());

        run.Run("articles");

        using var check = run.Db();
        // Every row is expected to load, and the run must return without throwing once the pages
        // run out.
        Assert.Equal(2000, check.Contacts.Count());
    }
}
