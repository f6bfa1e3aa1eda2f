/*
 * Entity Framework Core context for the whole schema, with one DbSet property per mapped entity
 * type, including the transaction entities from Entities.Entities. The constructor only forwards
 * its options, so the provider and connection are chosen wherever the context is registered. Keys,
 * relationships and most table names come from conventions and the attributes on the entity
 * classes. OnModelCreating adds what those cannot express: six identity columns on int ids that
 * are not keys, and one explicit table name.
 */
using Entities.Entities;
using Microsoft.EntityFrameworkCore;

namespace Models;

public class AppDbContext : DbContext
{
    /// <summary>
    /// Forwarding the options to the base constructor is the only way this context gets a provider,
    /// because it has no OnConfiguring override; a context built with options that name no provider
    /// fails on first use.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// By EF Core convention each table is named after its DbSet property, not its class, so
    /// renaming one of these properties changes the table the model maps to.
    /// </summary>
    public DbSet<TableUpdate> TableUpdates { get; set; }
    public DbSet<BarcodeType> BarcodeTypes { get; set; }
    public DbSet<AccountType> AccountTypes { get; set; }
    public DbSet<CauseGroup> CauseGroups { get; set; }
    public DbSet<Cause> Causes { get; set; }
    public DbSet<Currency> Currencies { get; set; }
    public DbSet<CurrenciesRate> CurrenciesRates { get; set; }
    public DbSet<Language> Languages { get; set; }
    public DbSet<Country> Countries { get; set; }
    public DbSet<CompanyType> CompanyTypes { get; set; }
    public DbSet<Bank> Banks { get; set; }
    public DbSet<Company> Companies { get; set; }
    public DbSet<CurrencyDivision> CurrencyDivisions { get; set; }
    public DbSet<DiscountCause> DiscountCauses { get; set; }
    public DbSet<ReturnProductReason> ReturnProductReasons { get; set; }
    public DbSet<ProducerType> ProducerTypes { get; set; }
    public DbSet<Producer> Producers { get; set; }
    public DbSet<ProducerLine> ProducerLines { get; set; }
    public DbSet<Vat> Vats { get; set; }
    public DbSet<CountryVat> CountryVats { get; set; }
    public DbSet<SizeClass> SizeClasses { get; set; }
    public DbSet<Size> Sizes { get; set; }
    public DbSet<ProductFamily> ProductFamilies { get; set; }
    public DbSet<FiscalExpenseType> FiscalExpenseTypes { get; set; }
    public DbSet<ProductSubfamily> ProductSubfamilies { get; set; }
    public DbSet<ProductType> ProductTypes { get; set; }
    public DbSet<Season> Seasons { get; set; }
    public DbSet<Store> Stores { get; set; }
    public DbSet<ColorGroup> ColorGroups { get; set; }
    public DbSet<Color> Colors { get; set; }
    public DbSet<StyleAttribute> StyleAttributes { get; set; }
    public DbSet<ProductContainerType> ProductContainerTypes { get; set; }
    public DbSet<PosPaymentType> PosPaymentTypes { get; set; }
    public DbSet<PromotionType> PromotionTypes { get; set; }
    public DbSet<City> Cities { get; set; }
    public DbSet<SecuritySystemUser> SecuritySystemUsers { get; set; }
    public DbSet<SaleTarget> SaleTargets { get; set; }
    public DbSet<SecuritySystemRole> SecuritySystemRoles { get; set; }
    public DbSet<SecuritySystemUserUsersSecuritySystemRoleRole> SecuritySystemUserUsersSecuritySystemRoleRoles { get; set; }
    public DbSet<Linkage> Linkages { get; set; }
    public DbSet<ProductGroup> ProductGroups { get; set; }
    public DbSet<Material> Materials { get; set; }
    public DbSet<Theme> Themes { get; set; }
    public DbSet<Event> Events { get; set; }
    public DbSet<Seasonality> Seasonalities { get; set; }
    public DbSet<Composition> Compositions { get; set; }
    public DbSet<OriginCountry> OriginCountries { get; set; }
    /// <summary>
    /// The property name is singular, so the table is StoreSetup; UnitsOfMeasure and
    /// ProductAttributes0 to ProductAttributes9 likewise keep their exact names as table names.
    /// </summary>
    public DbSet<StoreSetup> StoreSetup { get; set; }
    public DbSet<CustomsCode> CustomsCodes { get; set; }
    public DbSet<SecuritySystemUserUsersStore> SecuritySystemUserUsersStores { get; set; }
    public DbSet<AccountantKeysCategory> AccountantKeysCategories { get; set; }
    public DbSet<AccountantKey> AccountantKeys { get; set; }
    public DbSet<AlternativeAddress> AlternativeAddresses { get; set; }
    public DbSet<SecuritySystemPermissionsCategory> SecuritySystemPermissionsCategories { get; set; }
    public DbSet<SecuritySystemPermission> SecuritySystemPermissions { get; set; }
    public DbSet<SecuritySystemRolePermission> SecuritySystemRolePermissions { get; set; }
    public DbSet<MoneyMovementType> MoneyMovementTypes { get; set; }
    public DbSet<Zone> Zones { get; set; }
    public DbSet<UnitsOfMeasure> UnitsOfMeasure { get; set; }
    public DbSet<CustomResource> CustomResources { get; set; }
    public DbSet<AttachmentType> AttachmentTypes { get; set; }
    public DbSet<ClinicalParameter> ClinicalParameters { get; set; }
    public DbSet<CountryVatRule> CountryVatRules { get; set; }
    public DbSet<PurchaseOrderType> PurchaseOrderTypes { get; set; }
    public DbSet<OrderType> OrderTypes { get; set; }
    public DbSet<FidelityRedemptionType> FidelityRedemptionTypes { get; set; }
    public DbSet<FidelityRedemptionRule> FidelityRedemptionRules { get; set; }
    public DbSet<FidelityCardType> FidelityCardTypes { get; set; }
    public DbSet<PurchaseOrderState> PurchaseOrderStates { get; set; }
    public DbSet<PaymentType> PaymentTypes { get; set; }
    public DbSet<Feature> Features { get; set; }
    public DbSet<FeatureValue> FeatureValues { get; set; }
    public DbSet<DefaultCause> DefaultCauses { get; set; }
    public DbSet<LabelType> LabelTypes { get; set; }
    public DbSet<GoodsAppearance> GoodsAppearances { get; set; }
    public DbSet<ClusterCategory> ClusterCategories { get; set; }
    public DbSet<StoreCluster> StoreClusters { get; set; }
    public DbSet<StoreClusterDetail> StoreClusterDetails { get; set; }
    public DbSet<ContactCluster> ContactClusters { get; set; }
    public DbSet<Carrier> Carriers { get; set; }
    public DbSet<Report> Reports { get; set; }
    public DbSet<ReportParameter> ReportParameters { get; set; }
    public DbSet<Time> Times { get; set; }
    public DbSet<ProductAttributes0> ProductAttributes0 { get; set; }
    public DbSet<ProductAttributes1> ProductAttributes1 { get; set; }
    public DbSet<ProductAttributes2> ProductAttributes2 { get; set; }
    public DbSet<ProductAttributes3> ProductAttributes3 { get; set; }
    public DbSet<ProductAttributes4> ProductAttributes4 { get; set; }
    public DbSet<ProductAttributes5> ProductAttributes5 { get; set; }
    public DbSet<ProductAttributes6> ProductAttributes6 { get; set; }
    public DbSet<ProductAttributes7> ProductAttributes7 { get; set; }
    public DbSet<ProductAttributes8> ProductAttributes8 { get; set; }
    public DbSet<ProductAttributes9> ProductAttributes9 { get; set; }
    public DbSet<Layout> Layouts { get; set; }
    public DbSet<StoreLayout> StoreLayouts { get; set; }
    public DbSet<Prescriber> Prescribers { get; set; }
    public DbSet<ClinicalStatus> ClinicalStatuses { get; set; }
    public DbSet<Product> Products { get; set; }
    public DbSet<Style> Styles { get; set; }
    public DbSet<StyleBarcode> StyleBarcodes { get; set; }
    public DbSet<ProductFeature> ProductFeatures { get; set; }
    public DbSet<ProductSupplier> ProductSuppliers { get; set; }
    public DbSet<PriceList> PriceLists { get; set; }
    public DbSet<PriceListsDetail> PriceListsDetails { get; set; }
    /// <summary>
    /// The class is B2cpriceList but the table follows the property casing, B2CPriceLists.
    /// </summary>
    public DbSet<B2cpriceList> B2CPriceLists { get; set; }
    public DbSet<B2bpriceList> B2bpriceLists { get; set; }
    public DbSet<B2bpriceListDetail> B2BPriceListDetails { get; set; }
    public DbSet<ProductImage> ProductImages { get; set; }
    public DbSet<Progressive> Progressives { get; set; }
    public DbSet<Translation> Translations { get; set; }
    public DbSet<PromotionDetail> PromotionDetails { get; set; }
    public DbSet<PromotionStore> PromotionStores { get; set; }
    public DbSet<Promotion> Promotions { get; set; }
    public DbSet<PromotionDetailsExcluded> PromotionDetailsExcluded { get; set; }
    public DbSet<TileMenuCategory> TileMenuCategories { get; set; }
    public DbSet<TileMenuStyle> TileMenuStyles { get; set; }
    public DbSet<VoucherGenerator> VoucherGenerators { get; set; }
    public DbSet<ReorderPoint> ReorderPoints { get; set; }
    public DbSet<Order> Orders { get; set; }
    public DbSet<OrderDetail> OrderDetails { get; set; }
    public DbSet<OrderAction> OrderActions { get; set; }
    public DbSet<OrderDetailGlass> OrderDetailGlasses { get; set; }
    public DbSet<OrderDetailDiscount> OrderDetailDiscounts { get; set; }
    /// <summary>
    /// The MovementSns, MovementDiscounts and Receipt.Movements collections are linked by
    /// convention through the MovementId and ReceiptId properties, so OnModelCreating configures no
    /// relationship for them.
    /// </summary>
    public DbSet<Movement> Movements { get; set; }
    public DbSet<MovementSn> MovementSns { get; set; }
    public DbSet<MovementDiscount> MovementDiscounts { get; set; }
    public DbSet<Receipt> Receipts { get; set; }
    public DbSet<ReceiptPayment> ReceiptPayments { get; set; }
    public DbSet<ReceiptDiscount> ReceiptDiscounts { get; set; }
    /// <summary>
    /// Contact is keyed by its string ContactCode, so Find on this set takes the code, not
    /// ContactId; FidelityCards and FidelityCardLevels below are keyed by their string codes in the
    /// same way.
    /// </summary>
    public DbSet<Contact> Contacts { get; set; }
    public DbSet<FidelityCard> FidelityCards { get; set; }
    public DbSet<DeliveryDocument> DeliveryDocuments { get; set; }
    public DbSet<DeliveryDocumentDetail> DeliveryDocumentDetails { get; set; }
    public DbSet<DeliveryDocumentSn> DeliveryDocumentSns { get; set; }
    public DbSet<EntranceGood> EntranceGoods { get; set; }
    public DbSet<StoreDayClose> StoreDayCloses { get; set; }
    public DbSet<StoreDayCloseVat> StoreDayCloseVats { get; set; }
    public DbSet<MoneyMovement> MoneyMovements { get; set; }
    public DbSet<Session> Sessions { get; set; }
    public DbSet<TransactionsSignature> TransactionsSignatures { get; set; }
    public DbSet<StoreOrder> StoreOrders { get; set; }
    public DbSet<StoreOrderDetail> StoreOrderDetails { get; set; }
    public DbSet<BuyerPlan> BuyerPlans { get; set; }
    /// <summary>
    /// Find here takes the Guid key; the int PurchaseOrderId is filled by the identity column
    /// configured in OnModelCreating.
    /// </summary>
    public DbSet<PurchaseOrder> PurchaseOrders { get; set; }
    public DbSet<PurchaseOrderProduct> PurchaseOrderProducts { get; set; }
    public DbSet<PurchaseOrderStyle> PurchaseOrderStyles { get; set; }
    public DbSet<StoreVisitor> StoreVisitors { get; set; }
    public DbSet<ItemTemplate> ItemTemplates { get; set; }
    public DbSet<ItemTemplateDetail> ItemTemplateDetails { get; set; }
    public DbSet<ItemTemplateRowType> ItemTemplateRowTypes { get; set; }
    public DbSet<ContactClusterDetail> ContactClusterDetails { get; set; }
    public DbSet<ProductContainer> ProductContainers { get; set; }
    public DbSet<ProductContainerDetail> ProductContainerDetails { get; set; }
    public DbSet<Article> Articles { get; set; }
    public DbSet<Category> Categories { get; set; }
    public DbSet<Article2Category> Article2Categories { get; set; }
    public DbSet<Barcode> Barcodes { get; set; }
    public DbSet<SpecialOperation> SpecialOperations { get; set; }
    public DbSet<SpecialOffer> SpecialOffers { get; set; }
    public DbSet<SpecialOffer2Article> SpecialOffer2Articles { get; set; }
    public DbSet<FidelityCardLevel> FidelityCardLevels { get; set; }
    public DbSet<StoreItem> StoreItems { get; set; }
    public DbSet<IntegrationTimestamp> IntegrationTimestamps { get; set; }

    /// <summary>
    /// EF Core builds the model once per context type and caches it, so these calls do not run
    /// again for each instance and must not depend on instance state.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Tables saved with IDENTITY_INSERT whose key is not an int identity carry one of their own.
        modelBuilder.Entity<PurchaseOrder>().Property(x => x.PurchaseOrderId).UseIdentityColumn();
        // PurchaseOrderProduct and PurchaseOrderStyle follow PurchaseOrder, with a Guid primary
        // key plus this generated int id.
        modelBuilder.Entity<PurchaseOrderProduct>().Property(x => x.PurchaseOrderProductId).UseIdentityColumn();
        modelBuilder.Entity<PurchaseOrderStyle>().Property(x => x.PurchaseOrderStyleId).UseIdentityColumn();
        modelBuilder.Entity<Article2Category>().Property(x => x.Article2CategoryId).UseIdentityColumn();
        modelBuilder.Entity<SpecialOffer>().Property(x => x.SpecialOfferId).UseIdentityColumn();
        modelBuilder.Entity<SpecialOffer2Article>().Property(x => x.SpecialOffer2ArticleId).UseIdentityColumn();
        // Convention would name this table DeliveryDocumentSns after its DbSet property. Only the
        // name changes; the key stays DeliveryDocumentSnid from its [Key] attribute.
        modelBuilder.Entity<DeliveryDocumentSn>().ToTable("DeliveryDocumentSN");
    }
}
