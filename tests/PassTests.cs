/*
 * Runs each sync pass end to end and checks both sides afterwards. Each test seeds head office
 * rows through SyncRun.StartAsync and local rows through a context from run.Db(), then calls
 * Program.Main through run.Run with no pass argument or with a pass name. Outbound results are
 * read from the rows the head office host now holds, through Hq.Rows and HqIds. Inbound results
 * are read from the local tables through a new context. SyncRun configures the program for store 1
 * and cash register 1, so rows seeded for store 2 are there to show what gets left out.
 */
using Entities.Entities;
using HeadOffice;
using Microsoft.EntityFrameworkCore;

namespace SyncClient.Tests;

// One test a pass, through Program.Main with the settings file and the pass argument.
public class PassTests
{
    [Fact]
    public async Task OutboundPassSendsThisStoresPendingRecordsAndStampsTheAcceptedOnes()
    {
        // Head office already holds session 2 before the run, so its SessionsHQR list starts with
        // one row.
        await using var run = await SyncRun.StartAsync("""{ "SessionsHQR": [ { "sessionId": 2 } ] }""");
        using (var db = run.Db())
        {
            // Only day close 1 belongs to the configured store 1, and only it carries child money
            // movements and VAT rows.
            db.StoreDayCloses.AddRange(
                new StoreDayClose { StoreDayCloseId = 1, StoreId = 1, MoneyMovements = { new MoneyMovement { MoneyMovementId = 1 } }, StoreDayCloseVats = { new StoreDayCloseVat { StoreDayCloseVatId = 1 } } },
                new StoreDayClose { StoreDayCloseId = 2, StoreId = 2 });
            // Contact 8 already has a TransferTime and contact 7 has none. The receipts below use
            // them to show that only a receipt whose contact has been transferred is expected to
            // go out.
            db.Contacts.AddRange(new Contact { ContactCode = "C7", ContactId = 7 }, new Contact { ContactCode = "C8", ContactId = 8, TransferTime = DateTime.Now });
            // Receipt 1 meets every condition. Receipt 2 points at the untransferred contact 7,
            // and receipt 3 belongs to store 2. Only receipt 1 is expected at head office.
            db.Receipts.AddRange(
                new Receipt { ReceiptId = 1, StoreId = 1, ContactId = 8, ReceiptPayments = { new ReceiptPayment { ReceiptPaymentId = 1 } } },
                new Receipt { ReceiptId = 2, StoreId = 1, ContactId = 7 },
                new Receipt { ReceiptId = 3, StoreId = 2 });
            // Movement 4 carries a DeliveryDocumentDetailsId and is expected to stay behind.
            // Movement 3 is expected to go out with its serial-number child.
            db.Movements.AddRange(
                new Movement { MovementId = 3, StoreId = 1, MovementSns = { new MovementSn { MovementSnId = 1 } } },
                new Movement { MovementId = 4, StoreId = 1, DeliveryDocumentDetailsId = 5 });
            db.Sessions.AddRange(new Session { SessionId = 1 }, new Session { SessionId = 2 });
            db.TransactionsSignatures.Add(new TransactionsSignature { TransactionSignatureId = 1 });
            await db.SaveChangesAsync();
        }

        // Running with only the settings path runs the outbound pass, as the head office and
        // TransferTime checks below show.
        run.Run();

        Assert.Equal(["1"], run.HqIds("StoreDayCloses", "storeDayCloseId"));
        // Child collections travel nested inside the parent's JSON row, not as separate routes.
        Assert.Single(run.Hq.Rows("StoreDayCloses")[0]!["moneyMovements"]!.AsArray());
        Assert.Equal(["1"], run.HqIds("Receipts", "receiptId"));
        Assert.Equal(["3"], run.HqIds("MovementsHQR", "movementId"));
        Assert.Single(run.Hq.Rows("MovementsHQR")[0]!["movementSns"]!.AsArray());
        // The pre-seeded session 2 stays first and session 1 is appended, so head office never
        // receives session 2 again.
        Assert.Equal(["2", "1"], run.HqIds("SessionsHQR", "sessionId"));
        Assert.Equal(["1"], run.HqIds("TransactionSignatures", "transactionSignatureId"));
        using (var db = run.Db())
        {
            Assert.Equal([1], db.StoreDayCloses.Where(x => x.TransferTime != null).Select(x => x.StoreDayCloseId));
            Assert.Equal([1], db.Receipts.Where(x => x.TransferredTime != null).Select(x => x.ReceiptId));
            Assert.Equal([3], db.Movements.Where(x => x.TransferredTime != null).Select(x => x.MovementId));
            // Only accepted rows get stamped, which is why session 2 keeps a null TransferTime
            // even though it exists locally.
            Assert.Equal([1], db.Sessions.Where(x => x.TransferTime != null).Select(x => x.SessionId));
            Assert.NotNull(db.TransactionsSignatures.Single().TransferTime);
        }

        // A second outbound run must add nothing at head office, because every record sent the
        // first time now carries a transfer stamp.
        run.Run("out");

        Assert.Single(run.Hq.Rows("StoreDayCloses"));
        Assert.Single(run.Hq.Rows("Receipts"));
        Assert.Single(run.Hq.Rows("MovementsHQR"));
        Assert.Equal(2, run.Hq.Rows("SessionsHQR").Count);
    }

    [Fact]
    public async Task InboundPassLoadsHeadOfficeRows()
    {
        // The "PriceListDetails/1" and "PromotionDetails/1" routes are keyed by the parent id. The
        // translation rows name a cause group and a product by category and key, and delivery
        // document 2 comes with a deleteTime.
        await using var run = await SyncRun.StartAsync("""
        {
          "Stores": [ { "storeId": 1, "companyId": 3 } ],
          "BarcodeTypes": [ { "barcodeTypeId": 1 } ],
          "CauseGroups": [ { "causeGroupId": 4 } ],
          "Products": [ { "productId": "P1", "modifyTime": "2026-01-01T00:00:00" } ],
          "PriceLists": [ { "priceListId": 1 } ],
          "PriceListDetails/1": [ { "priceListDetailId": 10, "priceListId": 1, "productId": "P1" } ],
          "Promotions": [ { "promotionId": 1, "lastUpdateTime": "2026-01-01T00:00:00" } ],
          "PromotionDetails/1": [ { "promotionDetailId": 5, "promotionId": 1 } ],
          "Translations": [
            { "translationId": 1, "category": "CauseGroups", "key": "4", "name": "Sconto" },
            { "translationId": 2, "category": "Products", "key": "P1", "name": "Maglia" } ],
          "DeliveryDocuments": [ { "deliveryDocumentId": 1 }, { "deliveryDocumentId": 2, "deleteTime": "2026-01-01T00:00:00" } ],
          "DeliveryDocumentDetails": [ { "deliveryDocumentDetailsId": 11, "deliveryDocumentId": 1 } ],
          "DeliveryDocumentSN": [ { "deliveryDocumentSnid": 111, "deliveryDocumentDetailsId": 11 } ],
          "PurchaseOrders": [ { "purchaseOrderGuid": "6f1d0a52-3c1e-4c57-9a43-5d5a2f0b7a01", "purchaseOrderId": 1, "buyerPlan": { "buyerPlanId": 2 },
            "purchaseOrderProducts": [ { "purchaseOrderProductGuid": "6f1d0a52-3c1e-4c57-9a43-5d5a2f0b7a02", "purchaseOrderProductId": 3,
              "purchaseOrderStyles": [ { "purchaseOrderStyleGuid": "6f1d0a52-3c1e-4c57-9a43-5d5a2f0b7a03", "purchaseOrderStyleId": 4 } ] } ] } ],
          "ItemTemplates": [ { "itemTemplateId": 1, "itemTemplateDetails": [ { "itemTemplateDetailId": 2, "itemTemplateId": 1 } ] } ]
        }
        """);
        using (var db = run.Db())
        {
            // Promotion 9 exists only locally, and the assertions expect it to be gone after the
            // pass.
            db.Promotions.Add(new Promotion { PromotionId = 9 });
            // Delivery document 2 is seeded locally with a detail and a serial. Head office marks
            // it deleted, so the pass is expected to remove all three rows and leave only document
            // 1's chain.
            db.DeliveryDocuments.Add(new DeliveryDocument { DeliveryDocumentId = 2 });
            db.DeliveryDocumentDetails.Add(new DeliveryDocumentDetail { DeliveryDocumentDetailsId = 20, DeliveryDocumentId = 2 });
            db.DeliveryDocumentSns.Add(new DeliveryDocumentSn { DeliveryDocumentDetailsId = 20 });
            await db.SaveChangesAsync();
        }

        run.Run("in");

        using (var db = run.Db())
        {
            Assert.Equal([1], db.Set<BarcodeType>().Select(x => x.BarcodeTypeId));
            // Names come from the Translations rows whose category and key match the loaded row,
            // not from the entity's own JSON.
            Assert.Equal("Sconto", db.Set<CauseGroup>().Single().Name);
            Assert.Equal("Maglia", db.Products.Single().Name);
            Assert.Equal([10], db.Set<PriceListsDetail>().Select(x => x.PriceListDetailId));
            Assert.Equal([1], db.Promotions.Select(x => x.PromotionId));
            Assert.Equal([5], db.Set<PromotionDetail>().Select(x => x.PromotionDetailId));
            Assert.Equal([1], db.DeliveryDocuments.Select(x => x.DeliveryDocumentId));
            Assert.Equal([11], db.DeliveryDocumentDetails.Select(x => x.DeliveryDocumentDetailsId));
            Assert.Equal([111], db.DeliveryDocumentSns.Select(x => x.DeliveryDocumentSnid));
            // The nested purchase order graph is expected to be unpacked into its own tables:
            // buyer plan, order, products and styles.
            Assert.Equal([2], db.Set<BuyerPlan>().Select(x => x.BuyerPlanId));
            Assert.Equal([1], db.PurchaseOrders.Select(x => x.PurchaseOrderId));
            Assert.Equal([3], db.Set<PurchaseOrderProduct>().Select(x => x.PurchaseOrderProductId));
            Assert.Equal([4], db.Set<PurchaseOrderStyle>().Select(x => x.PurchaseOrderStyleId));
            // Item template details arrive nested in their template and are expected to land in
            // their own table.
            Assert.Equal([2], db.Set<ItemTemplateDetail>().Select(x => x.ItemTemplateDetailId));
        }
    }

    [Fact]
    public async Task ImagesPassSetsProductIconsAndDeletesImagesHeadOfficeNoLongerHas()
    {
        // Head office knows only image 1, which belongs to product P1.
        await using var run = await SyncRun.StartAsync("""
        { "ProductImages": [ { "productImageId": 1, "productId": "P1", "productImageIcon": "AQID", "modifyTime": "2026-01-01T00:00:00" } ] }
        """);
        using (var db = run.Db())
        {
            db.Products.Add(new Product { ProductId = "P1" });
            // These two local images should get ids 1 and 2. The P2 image is the one head office
            // no longer has.
            db.ProductImages.AddRange(new ProductImage { ProductId = "P1" }, new ProductImage { ProductId = "P2" });
            await db.SaveChangesAsync();
        }

        run.Run("images");

        using var check = run.Db();
        // The product's icon bytes are expected to be filled from the head office image row.
        Assert.Equal([1, 2, 3], check.Products.Single().ImageIcon);
        // The local image that head office did not send is deleted, and image 1 stays.
        Assert.Equal([1], check.ProductImages.Select(x => x.ProductImageId));
    }

    [Fact]
    public async Task ArticlesPassDownloadsEveryArticleTableAndTransfersMarkedMovements()
    {
        // Each download route returns one row, so each matching local table should end up with
        // exactly one. Head office's Movements route already holds movement 100.
        await using var run = await SyncRun.StartAsync("""
        {
          "Movements": [ { "movementId": 100 } ],
          "contacts/download": [ { "contactCode": "C1", "contactId": 1 } ],
          "fidelitycards/download": [ { "fidelityCardCode": "F1" } ],
          "articles/download": [ { "articleCode": "A1" } ],
          "categories/download": [ { "categoryId": 1 } ],
          "article2categories/download": [ { "article2CategoryId": 1, "articleCode": "A1", "categoryId": 1 } ],
          "barcodes/download": [ { "barcode1": "800" } ],
          "specialoperations/download": [ { "specialOperationCode": "O1" } ],
          "specialoffers/download": [ { "specialOfferCode": "S1", "specialOfferId": 1 } ],
          "specialoffer2articles/download": [ { "specialOffer2ArticleId": 1, "articleCode": "A1", "specialOfferCode": "S1" } ],
          "fidelitycardlevels/download": [ { "fidelityCardLevelCode": "L1" } ]
        }
        """);
        using (var db = run.Db())
        {
            // Both movements are flagged ToExport, which is what marks them for transfer in this
            // pass.
            db.Movements.AddRange(
                new Movement { MovementId = 10, ToExport = true, ModifyTime = DateTime.Now },
                new Movement { MovementId = 11, ToExport = true, ModifyTime = DateTime.Now });
            await db.SaveChangesAsync();
        }

        run.Run("articles");

        using var check = run.Db();
        Assert.Single(check.Contacts);
        Assert.Single(check.Set<FidelityCard>());
        Assert.Single(check.Set<Article>());
        Assert.Single(check.Set<Category>());
        Assert.Single(check.Set<Article2Category>());
        Assert.Single(check.Set<Barcode>());
        Assert.Single(check.Set<SpecialOperation>());
        Assert.Single(check.Set<SpecialOffer>());
        Assert.Single(check.Set<SpecialOffer2Article>());
        Assert.Single(check.Set<FidelityCardLevel>());
        // Contains is used, not Equal, because head office already held movement 100 before the
        // run.
        Assert.Contains("10", run.HqIds("Movements", "movementId"));
        var movements = check.Movements.OrderBy(x => x.MovementId).ToList();
        // After the transfer the marked movements are expected to carry new ids 101 and 102. Their
        // former ids 10 and 11 are kept in OldKey, and LastUpdateTime is set.
        Assert.Equal([101, 102], movements.Select(x => x.MovementId));
        Assert.Equal([10, 11], movements.Select(x => x.OldKey));
        Assert.All(movements, x => Assert.NotNull(x.LastUpdateTime));
    }
}
