/*
 * Declares the AutoMapper type maps between the database entity classes and their DTO
 * counterparts, so records can be converted in both directions. Program registers the maps by
 * scanning this profile's assembly with AddAutoMapper, and AutoMapper runs the constructor when it
 * builds its configuration. Most pairs are mapped both ways through ReverseMap, with members
 * matched by name. A few pairs skip specific members in one direction, and Movement uses two
 * separate one-way maps. Any entity or DTO type converted elsewhere needs its pair declared here,
 * because mapping between types with no registered map throws at run time.
 */
using AutoMapper;
using Dtos;
using Entities.Entities;
using System.Linq;

/// <summary>
/// Deriving from Profile is what lets the assembly scan in Program find and load these maps. The
/// class holds no state beyond the configuration the constructor records.
/// </summary>
public class AutomapperProfile : Profile
{
    /// <summary>
    /// Each CreateMap call only records configuration in the profile, and nothing is mapped until
    /// an IMapper built from it is used. Supporting a new pair therefore means adding one line
    /// here.
    /// </summary>
    public AutomapperProfile()
    {
        /* Dtos to Entities and vice versa */
        CreateMap<TableUpdate, TableUpdateDto>().ReverseMap();
        // The pattern used throughout is that CreateMap<Entity, Dto>() builds the entity-to-DTO
        // map and ReverseMap() adds the DTO-to-entity map. Members are paired by matching names,
        // so a property renamed on only one side stops being copied without any error at this
        // point.
        CreateMap<BarcodeType, BarcodeTypeDto>().ReverseMap();
        CreateMap<AccountType, AccountTypeDto>().ReverseMap();
        CreateMap<CauseGroup, CauseGroupDto>().ReverseMap();
        CreateMap<Cause, CauseDto>().ReverseMap();
        CreateMap<Currency, CurrencyDto>().ReverseMap();
        CreateMap<CurrenciesRate, CurrenciesRateDto>().ReverseMap();
        CreateMap<Language, LanguageDto>().ReverseMap();
        CreateMap<Country, CountryDto>().ReverseMap();
        CreateMap<CompanyType, CompanyTypeDto>().ReverseMap();
        CreateMap<Bank, BankDto>().ReverseMap();
        CreateMap<Company, CompanyDto>().ReverseMap();
        CreateMap<CurrencyDivision, CurrencyDivisionDto>().ReverseMap();
        CreateMap<DiscountCause, DiscountCauseDto>().ReverseMap();
        CreateMap<ReturnProductReason, ReturnProductReasonDto>().ReverseMap();
        CreateMap<ProducerType, ProducerTypeDto>().ReverseMap();
        CreateMap<Producer, ProducerDto>().ReverseMap();
        CreateMap<ProducerLine, ProducerLineDto>().ReverseMap();
        CreateMap<Vat, VatDto>().ReverseMap();
        CreateMap<CountryVat, CountryVatDto>().ReverseMap();
        CreateMap<SizeClass, SizeClassDto>().ReverseMap();
        CreateMap<Size, SizeDto>().ReverseMap();
        CreateMap<ProductFamily, ProductFamilyDto>().ReverseMap();
        CreateMap<FiscalExpenseType, FiscalExpenseTypeDto>().ReverseMap();
        CreateMap<ProductSubfamily, ProductSubfamilyDto>().ReverseMap();
        CreateMap<ProductType, ProductTypeDto>().ReverseMap();
        CreateMap<Season, SeasonDto>().ReverseMap();
        CreateMap<Store, StoreDto>().ReverseMap();
        CreateMap<ColorGroup, ColorGroupDto>().ReverseMap();
        CreateMap<Color, ColorDto>().ReverseMap();
        CreateMap<StyleAttribute, StyleAttributeDto>().ReverseMap();
        CreateMap<ProductContainerType, ProductContainerTypeDto>().ReverseMap();
        CreateMap<PosPaymentType, PosPaymentTypeDto>().ReverseMap();
        CreateMap<PromotionType, PromotionTypeDto>().ReverseMap();
        CreateMap<City, CityDto>().ReverseMap();
        CreateMap<SecuritySystemUser, SecuritySystemUserDto>().ReverseMap();
        CreateMap<SaleTarget, SaleTargetDto>().ReverseMap();
        CreateMap<SecuritySystemRole, SecuritySystemRoleDto>().ReverseMap();
        CreateMap<SecuritySystemUserUsersSecuritySystemRoleRole, SecuritySystemUserUsersSecuritySystemRoleRoleDto>().ReverseMap();
        CreateMap<Linkage, LinkageDto>().ReverseMap();
        CreateMap<ProductGroup, ProductGroupDto>().ReverseMap();
        CreateMap<Material, MaterialDto>().ReverseMap();
        CreateMap<Theme, ThemeDto>().ReverseMap();
        CreateMap<Event, EventDto>().ReverseMap();
        CreateMap<Seasonality, SeasonalityDto>().ReverseMap();
        CreateMap<Composition, CompositionDto>().ReverseMap();
        CreateMap<OriginCountry, OriginCountryDto>().ReverseMap();
        CreateMap<StoreSetup, StoreSetupDto>().ReverseMap();
        CreateMap<CustomsCode, CustomsCodeDto>().ReverseMap();
        CreateMap<SecuritySystemUserUsersStore, SecuritySystemUserUsersStoreDto>().ReverseMap();
        CreateMap<AccountantKeysCategory, AccountantKeysCategoryDto>().ReverseMap();
        CreateMap<AccountantKey, AccountantKeyDto>().ReverseMap();
        CreateMap<AlternativeAddress, AlternativeAddressDto>().ReverseMap();
        CreateMap<SecuritySystemPermissionsCategory, SecuritySystemPermissionsCategoryDto>().ReverseMap();
        CreateMap<SecuritySystemPermission, SecuritySystemPermissionDto>().ReverseMap();
        CreateMap<SecuritySystemRolePermission, SecuritySystemRolePermissionDto>().ReverseMap();
        CreateMap<MoneyMovementType, MoneyMovementTypeDto>().ReverseMap();
        CreateMap<Zone, ZoneDto>().ReverseMap();
        CreateMap<UnitsOfMeasure, UnitsOfMeasureDto>().ReverseMap();
        CreateMap<CustomResource, CustomResourceDto>().ReverseMap();
        CreateMap<AttachmentType, AttachmentTypeDto>().ReverseMap();
        CreateMap<ClinicalParameter, ClinicalParameterDto>().ReverseMap();
        CreateMap<CountryVatRule, CountryVatRuleDto>().ReverseMap();
        CreateMap<PurchaseOrderType, PurchaseOrderTypeDto>().ReverseMap();
        CreateMap<OrderType, OrderTypeDto>().ReverseMap();
        CreateMap<FidelityRedemptionType, FidelityRedemptionTypeDto>().ReverseMap();
        CreateMap<FidelityRedemptionRule, FidelityRedemptionRuleDto>().ReverseMap();
        CreateMap<FidelityCardType, FidelityCardTypeDto>().ReverseMap();
        CreateMap<PurchaseOrderState, PurchaseOrderStateDto>().ReverseMap();
        CreateMap<PaymentType, PaymentTypeDto>().ReverseMap();
        CreateMap<Feature, FeatureDto>().ReverseMap();
        CreateMap<FeatureValue, FeatureValueDto>().ReverseMap();
        CreateMap<DefaultCause, DefaultCauseDto>().ReverseMap();
        CreateMap<LabelType, LabelTypeDto>().ReverseMap();
        CreateMap<GoodsAppearance, GoodsAppearanceDto>().ReverseMap();
        CreateMap<ClusterCategory, ClusterCategoryDto>().ReverseMap();
        CreateMap<StoreCluster, StoreClusterDto>().ReverseMap();
        CreateMap<StoreClusterDetail, StoreClusterDetailDto>().ReverseMap();
        CreateMap<ContactCluster, ContactClusterDto>().ReverseMap();
        CreateMap<Carrier, CarrierDto>().ReverseMap();
        CreateMap<Report, ReportDto>().ReverseMap();
        CreateMap<ReportParameter, ReportParameterDto>().ReverseMap();
        CreateMap<Time, TimeDto>().ReverseMap();
        // Each of the ten ProductAttributes types, 0 through 9, has its own DTO type and its own
        // two-way map. Adding an eleventh attribute type needs its own line as well.
        CreateMap<ProductAttributes0, ProductAttributes0Dto>().ReverseMap();
        CreateMap<ProductAttributes1, ProductAttributes1Dto>().ReverseMap();
        CreateMap<ProductAttributes2, ProductAttributes2Dto>().ReverseMap();
        CreateMap<ProductAttributes3, ProductAttributes3Dto>().ReverseMap();
        CreateMap<ProductAttributes4, ProductAttributes4Dto>().ReverseMap();
        CreateMap<ProductAttributes5, ProductAttributes5Dto>().ReverseMap();
        CreateMap<ProductAttributes6, ProductAttributes6Dto>().ReverseMap();
        CreateMap<ProductAttributes7, ProductAttributes7Dto>().ReverseMap();
        CreateMap<ProductAttributes8, ProductAttributes8Dto>().ReverseMap();
        CreateMap<ProductAttributes9, ProductAttributes9Dto>().ReverseMap();
        CreateMap<Layout, LayoutDto>().ReverseMap();
        CreateMap<StoreLayout, StoreLayoutDto>().ReverseMap();
        CreateMap<Prescriber, PrescriberDto>().ReverseMap();
        CreateMap<ClinicalStatus, ClinicalStatusDto>().ReverseMap();
        // Options chained after ReverseMap apply to the reverse direction, so only
        // ProductDto-to-Product skips ImageIcon. When a DTO is mapped onto an existing Product,
        // the entity's ImageIcon keeps its current value. Mapping a Product to a ProductDto still
        // copies ImageIcon.
        CreateMap<Product, ProductDto>().ReverseMap()
                   .ForMember(dest => dest.ImageIcon, opt => opt.Ignore()); // Ignorar aquí
        CreateMap<Style, StyleDto>().ReverseMap();
        CreateMap<StyleBarcode, StyleBarcodeDto>().ReverseMap();
        CreateMap<ProductFeature, ProductFeatureDto>().ReverseMap();
        CreateMap<ProductSupplier, ProductSupplierDto>().ReverseMap();
        CreateMap<PriceList, PriceListDto>().ReverseMap();
        CreateMap<PriceListsDetail, PriceListsDetailDto>().ReverseMap();
        CreateMap<B2cpriceList, B2cpriceListDto>().ReverseMap();
        CreateMap<B2bpriceList, B2bpriceListDto>().ReverseMap();
        CreateMap<B2bpriceListDetail, B2bpriceListDetailDto>().ReverseMap();
        CreateMap<ProductImage, ProductImageDto>().ReverseMap();
        CreateMap<Progressive, ProgressiveDto>().ReverseMap();
        CreateMap<Translation, TranslationDto>().ReverseMap();
        CreateMap<PromotionDetail, PromotionDetailDto>().ReverseMap();
        CreateMap<PromotionStore, PromotionStoreDto>().ReverseMap();
        CreateMap<Promotion, PromotionDto>().ReverseMap();
        CreateMap<PromotionDetailsExcluded, PromotionDetailsExcludedDto>().ReverseMap();
        CreateMap<TileMenuCategory, TileMenuCategoryDto>().ReverseMap();
        CreateMap<TileMenuStyle, TileMenuStyleDto>().ReverseMap();
        CreateMap<VoucherGenerator, VoucherGeneratorDto>().ReverseMap();

        CreateMap<ReorderPoint, ReorderPointDto>().ReverseMap();
        // Here the ForMember calls come before ReverseMap, so they configure the Order-to-OrderDto
        // direction. An OrderDto produced from an Order does not get OrderDetails or OrderActions
        // filled by this map, and code that needs those collections must populate them itself.
        CreateMap<Entities.Entities.Order, OrderDto>()
            .ForMember(dest => dest.OrderDetails, opt => opt.Ignore()) // Ignorar aquí
            .ForMember(dest => dest.OrderActions, opt => opt.Ignore()) // Ignorar aquí
            .ReverseMap();
        // Order lines and order actions keep their own two-way maps. They can therefore still be
        // converted item by item even though the Order map skips those collections.
        CreateMap<OrderDetail, OrderDetailDto>().ReverseMap();
        CreateMap<OrderAction, OrderActionDto>().ReverseMap();
        CreateMap<OrderDetailGlass, OrderDetailGlassDto>().ReverseMap();
        CreateMap<OrderDetailDiscount, OrderDetailDiscountDto>().ReverseMap();
        // Movement is configured as two independent one-way maps instead of one ReverseMap. This
        // map turns a received MovementDto into a Movement entity, and member options for that
        // direction belong here.
        CreateMap<MovementDto, Movement>();//solo se mapea en un sentido por los problema q tiene entity framework para generar relaciones en la propiedad externalCode
        // This is the entity-to-DTO direction, declared apart from the map above. Options added to
        // either map affect only its own direction.
        CreateMap<Movement, MovementDto>();
        CreateMap<MovementSn, MovementSnDto>().ReverseMap();
        CreateMap<MovementDiscount, MovementDiscountDto>().ReverseMap();
        CreateMap<Receipt, ReceiptDto>().ReverseMap();
        CreateMap<ReceiptPayment, ReceiptPaymentDto>().ReverseMap();
        CreateMap<ReceiptDiscount, ReceiptDiscountDto>().ReverseMap();
        CreateMap<Contact, ContactDto>().ReverseMap();
        CreateMap<FidelityCard, FidelityCardDto>().ReverseMap();
        CreateMap<DeliveryDocument, DeliveryDocumentDto>().ReverseMap();
        CreateMap<DeliveryDocumentDetail, DeliveryDocumentDetailDto>().ReverseMap();
        CreateMap<DeliveryDocumentSn,DeliveryDocumentSnDto>().ReverseMap();
        CreateMap<EntranceGood, EntranceGoodDto>().ReverseMap();
        CreateMap<StoreDayClose, StoreDayCloseDto>().ReverseMap();
        CreateMap<StoreDayCloseVat, StoreDayCloseVatDto>().ReverseMap();
        CreateMap<MoneyMovement, MoneyMovementDto>().ReverseMap();
        CreateMap<Session, SessionDto>().ReverseMap();
        CreateMap<TransactionsSignature, TransactionsSignatureDto>().ReverseMap();
        CreateMap<StoreOrder, StoreOrderDto>().ReverseMap();
        CreateMap<StoreOrderDetail, StoreOrderDetailDto>().ReverseMap();
        CreateMap<BuyerPlan, BuyerPlanDto>().ReverseMap();
        // The selector parameter is named src but picks a member of the destination
        // PurchaseOrderDto. That DTO's BuyerPlan is left unset when it is mapped from a
        // PurchaseOrder, even though BuyerPlan itself has a map just above.
        CreateMap<Entities.Entities.PurchaseOrder, PurchaseOrderDto>()
           .ForMember(src => src.BuyerPlan, opt => opt.Ignore())
           .ReverseMap();
        CreateMap<PurchaseOrderProduct, PurchaseOrderProductDto>().ReverseMap();
        CreateMap<PurchaseOrderStyle, PurchaseOrderStyleDto>().ReverseMap();
        CreateMap<StoreVisitor, StoreVisitorDto>().ReverseMap();
        CreateMap<ItemTemplate, ItemTemplateDto>().ReverseMap();
        CreateMap<ItemTemplateDetail, ItemTemplateDetailDto>().ReverseMap();
        CreateMap<ItemTemplateRowType, ItemTemplateRowTypeDto>().ReverseMap();
        CreateMap<ContactClusterDetail, ContactClusterDetailDto>().ReverseMap();
        CreateMap<ProductContainer, ProductContainerDto>().ReverseMap();
        CreateMap<ProductContainerDetail, ProductContainerDetailDto>().ReverseMap();
        CreateMap<Article, ArticleDto>().ReverseMap();
        CreateMap<Category, CategoryDto>().ReverseMap();
        CreateMap<Article2Category, Article2CategoryDto>().ReverseMap();
        CreateMap<Barcode, BarcodeDto>().ReverseMap();
        CreateMap<SpecialOperation, SpecialOperationDto>().ReverseMap();
        CreateMap<SpecialOffer, SpecialOfferDto>().ReverseMap();
        CreateMap<SpecialOffer2Article, SpecialOffer2ArticleDto>().ReverseMap();
        // This is the last pair in the profile. New entity/DTO pairs are appended in the same
        // form, and any pair left out here makes Map calls between those two types throw.
        CreateMap<FidelityCardLevel, FidelityCardLevelDto>().ReverseMap();
    }
}
