/*
 * Pulls reference, product, contact, order and movement data from a server and writes it into the
 * local EF Core context, one step at a time in a fixed order. StartSyncIn drives the run. Most of
 * its steps call the generic SyncUpdatedTable with a controller name and a lambda that returns a
 * DTO's key values; the others call dedicated Sync methods or the big-payload paths keyed on
 * modify or last update time. The private methods at the end show the delta pattern: read the
 * newest local ModifyTime, append it as a query parameter, fetch with GetBigDtos, then upsert with
 * UpsertDtos. Every step shares the class's _context, so the steps are awaited one after another
 * and ProductContainers commits its detail deletions before its upsert.
 */
using Dtos;
using Entities.Entities;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Json;
using System.Text.Json;

namespace SyncClient
{
    public partial class SyncClient
    {
        /// <summary>
        /// Runs every table in a fixed order, each awaited before the next starts, so the calls
        /// never overlap on the shared context. Grouping tables before the tables named after them
        /// (ProducerTypes before Producers, Countries before CountryVats, ProductFamilies before
        /// ProductSubfamilies) keeps that order when adding a table. If any call throws, the rest
        /// of the run is skipped and "Sync Ended." is never logged.
        /// </summary>
        public async Task StartSyncIn()
        {
            // Runs before any table is pulled.
            await this.SyncTableUpdates();
            // The first type argument is the DTO read from the server and the second is the local
            // entity it maps to. The lambda returns the DTO's key values in entity key order, so a
            // single-id table returns one value.
            await this.SyncUpdatedTable<BarcodeTypeDto, BarcodeType>(
                "BarcodeTypes",
                dto => new object[] { dto.BarcodeTypeId })
            ;

            await this.SyncUpdatedTable<AccountTypeDto, AccountType>(
                "AccountTypes",
                dto => new object[] { dto.AccountTypeId });

            // CauseGroups runs just before Causes, and both come well before SyncInDefaultCause
            // further down, which depends on them.
            await this.SyncUpdatedTable<CauseGroupDto, CauseGroup>(
                "CauseGroups",
                dto => new object[] { dto.CauseGroupId });

            await this.SyncUpdatedTable<CauseDto, Cause>(
                "Causes",
                dto => new object[] { dto.CauseId });

            // From here some calls pass false as a third argument and others omit it. Its effect
            // is decided inside SyncUpdatedTable, so a new table should copy the form used by a
            // similar table.
            await this.SyncUpdatedTable<CurrencyDto, Currency>(
               "Currencies",
                dto => new object[] { dto.CurrencyId },
                false);

            // The key is composite, with CurrencyId first and RefCurrencyId second. The array
            // order must match the key order of the local CurrenciesRate entity.
            await this.SyncUpdatedTable<CurrenciesRateDto, CurrenciesRate>(
                "CurrenciesRates",
                dto => new object[] { dto.CurrencyId, dto.RefCurrencyId },
                false);

            await this.SyncUpdatedTable<LanguageDto, Language>(
                "Languages",
                dto => new object[] { dto.LanguageId },
                false);

            // Countries comes before CountryVats and CountryVatRules, which are both pulled
            // further down.
            await this.SyncUpdatedTable<CountryDto, Country>(
                "Countries",
                dto => new object[] { dto.CountryId });

            await this.SyncUpdatedTable<PaymentTypeDto, PaymentType>(
                "PaymentTypes",
                dto => new object[] { dto.PaymentTypeId });

            await this.SyncUpdatedTable<VatDto, Vat>(
                "Vats",
                dto => new object[] { dto.VatId });

            // Keyed by Code rather than by a numeric id.
            await this.SyncUpdatedTable<CompanyTypeDto, CompanyType>(
                "CompanyTypes",
                dto => new object[] { dto.Code },
                false);

            // Banks and Companies run after CompanyTypes, whose rows are keyed by Code rather than
            // by a numeric id.
            await this.SyncUpdatedTable<BankDto, Bank>(
                "Banks",
                dto => new object[] { dto.BankId });

            await this.SyncUpdatedTable<CompanyDto, Company>(
                    "Companies",
                 dto => new object[] { dto.CompanyId });

            // CurrencyDivisions runs after Currencies and CurrenciesRates, which are pulled above.
            await this.SyncUpdatedTable<CurrencyDivisionDto, CurrencyDivision>(
                    "CurrencyDivisions",
                 dto => new object[] { dto.CurrencyDivisionId });

            await this.SyncUpdatedTable<DiscountCauseDto, DiscountCause>(
                    "DiscountCauses",
                 dto => new object[] { dto.DiscountCauseId });

            await this.SyncUpdatedTable<ReturnProductReasonDto, ReturnProductReason>(
                "ReturnProductReasons",
            dto => new object[] { dto.ReturnProductReasonId });

            // ProducerTypes, Producers and ProducerLines run in this order, each table before the
            // one named after it.
            await this.SyncUpdatedTable<ProducerTypeDto, ProducerType>(
                "ProducerTypes",
            dto => new object[] { dto.ProducerTypeId });

            await this.SyncUpdatedTable<ProducerDto, Producer>(
                "Producers",
            dto => new object[] { dto.ProducerId });

            await this.SyncUpdatedTable<ProducerLineDto, ProducerLine>(
                "ProducerLines",
                dto => new object[] { dto.ProducerLineId });

            await this.SyncUpdatedTable<CountryVatDto, CountryVat>(
                "CountryVats",
                dto => new object[] { dto.CountryVatId });

            // SizeClasses runs just before Sizes.
            await this.SyncUpdatedTable<SizeClassDto, SizeClass>(
                "SizeClasses",
                dto => new object[] { dto.SizeClassId });

            await this.SyncUpdatedTable<SizeDto, Size>(
                "Sizes",
                dto => new object[] { dto.SizeId });

            await this.SyncUpdatedTable<ProductFamilyDto, ProductFamily>(
                "ProductFamilies",
                dto => new object[] { dto.ProductFamilyId });

            // FiscalExpenseTypes sits between the two family tables, and ProductFamilies still
            // runs ahead of ProductSubfamilies.
            await this.SyncUpdatedTable<FiscalExpenseTypeDto, FiscalExpenseType>(
                "FiscalExpenseTypes",
                dto => new object[] { dto.FiscalExpenseTypeId });

            await this.SyncUpdatedTable<ProductSubfamilyDto, ProductSubfamily>(
                "ProductSubfamilies",
                dto => new object[] { dto.ProductSubfamilyId });

            await this.SyncUpdatedTable<ProductTypeDto, ProductType>(
                "ProductTypes",
                dto => new object[] { dto.ProductTypeId });

            // Seasonalities runs just before Seasons.
            await this.SyncUpdatedTable<SeasonalityDto, Seasonality>(
                "Seasonalities",
                dto => new object[] { dto.SeasonalityId });

            await this.SyncUpdatedTable<SeasonDto, Season>(
                "Seasons",
                dto => new object[] { dto.SeasonId });

            // Stores must stay above SyncStoreSetup, SyncSecuritySystemUserUsers_Store and
            // StoreVisitors, which all come later.
            await this.SyncUpdatedTable<StoreDto, Store>(
               "Stores",
               dto => new object[] { dto.StoreId });

            // ColorGroups runs just before Colors.
            await this.SyncUpdatedTable<ColorGroupDto, ColorGroup>(
               "ColorGroups",
               dto => new object[] { dto.ColorGroupId });

            await this.SyncUpdatedTable<ColorDto, Color>(
               "Colors",
               dto => new object[] { dto.ColorId });

            // The key property is AttributeId, not StyleAttributeId, so the key selector has to
            // use that name.
            await this.SyncUpdatedTable<StyleAttributeDto, StyleAttribute>(
               "StyleAttributes",
               dto => new object[] { dto.AttributeId });

            // ProductContainerTypes runs long before SyncInProductContainers near the end of the
            // run.
            await this.SyncUpdatedTable<ProductContainerTypeDto, ProductContainerType>(
               "ProductContainerTypes",
               dto => new object[] { dto.ProductContainerTypeId });

            await this.SyncUpdatedTable<PosPaymentTypeDto, PosPaymentType>(
                "PosPaymentTypes",
                dto => new object[] { dto.PosPaymentTypeId });

            await this.SyncUpdatedTable<PromotionTypeDto, PromotionType>(
                "PromotionTypes",
                dto => new object[] { dto.PromotionTypeId });

            await this.SyncUpdatedTable<CityDto, City>(
                "Cities",
                dto => new object[] { dto.CityId });

            // The controller name is singular here, unlike most tables, so it must match the
            // server route exactly.
            await this.SyncUpdatedTable<SecuritySystemUserDto, SecuritySystemUser>(
                "SecuritySystemUser",
                dto => new object[] { dto.Oid },
                false);

            // The DTO key property is named SaleTargetsId, with a plural, and the lambda must use
            // that exact name.
            await this.SyncUpdatedTable<SaleTargetDto, SaleTarget>(
                "SaleTargets",
                dto => new object[] { dto.SaleTargetsId });

            // This controller name is also singular, like SecuritySystemUser above, and must match
            // the server route.
            await this.SyncUpdatedTable<SecuritySystemRoleDto, SecuritySystemRole>(
                "SecuritySystemRole",
                dto => new object[] { dto.Oid },
                false);

            // Placed after both SecuritySystemUser and SecuritySystemRole, whose rows the
            // user-role pairs name.
            await this.SyncSecuritySystemUserUsers_SecuritySystemRoleRoles();

            await this.SyncUpdatedTable<LinkageDto, Linkage>(
                "Linkages",
                dto => new object[] { dto.LinkageId });

            await this.SyncUpdatedTable<ProductGroupDto, ProductGroup>(
                "ProductGroups",
                dto => new object[] { dto.ProductGroupId });

            await this.SyncUpdatedTable<MaterialDto, Material>(
                "Materials",
                dto => new object[] { dto.MaterialId });

            await this.SyncUpdatedTable<ThemeDto, Theme>(
                "Themes",
                dto => new object[] { dto.ThemeId });

            await this.SyncUpdatedTable<EventDto, Event>(
                "Events",
                dto => new object[] { dto.EventId });

            await this.SyncUpdatedTable<CompositionDto, Composition>(
                "Compositions",
                dto => new object[] { dto.CompositionId });

            await this.SyncUpdatedTable<OriginCountryDto, OriginCountry>(
                "OriginCountries",
                dto => new object[] { dto.OriginCountryId });

            // Placed after Stores, Countries, Currencies and the security tables.
            await this.SyncStoreSetup();

            // CustomsCodes passes false, like the other tables that do so above.
            await this.SyncUpdatedTable<CustomsCodeDto, CustomsCode>(
                "CustomsCodes",
                dto => new object[] { dto.CustomsCodeId },
                false);

            // Placed after SecuritySystemUser and Stores, which this user-store step pairs.
            await this.SyncSecuritySystemUserUsers_Store();

            // The key property is AccountantKeyCategoryId, which differs from the plural "Keys" in
            // the controller name. This category table runs just before AccountantKeys.
            await this.SyncUpdatedTable<AccountantKeysCategoryDto, AccountantKeysCategory>(
                "AccountantKeysCategories",
                dto => new object[] { dto.AccountantKeyCategoryId });

            await this.SyncUpdatedTable<AccountantKeyDto, AccountantKey>(
                "AccountantKeys",
                dto => new object[] { dto.AccountantKeyId });

            // The key property is CategoryId. This table must stay above
            // SyncSecuritySystemPermission.
            await this.SyncUpdatedTable<SecuritySystemPermissionsCategoryDto, SecuritySystemPermissionsCategory>(
                "SecuritySystemPermissionsCategories",
            dto => new object[] { dto.CategoryId },
                false
            );

            // Placed after SecuritySystemPermissionsCategories.
            await this.SyncSecuritySystemPermission();

            await this.SyncUpdatedTable<MoneyMovementTypeDto, MoneyMovementType>(
                "MoneyMovementTypes",
                dto => new object[] { dto.MoneyMovementTypeId });

            await this.SyncUpdatedTable<ZoneDto, Zone>(
                "Zones",
                dto => new object[] { dto.ZoneId });

            // The controller name is already plural, and the key property is UnitOfMeasureId.
            await this.SyncUpdatedTable<UnitsOfMeasureDto, UnitsOfMeasure>(
                "UnitsOfMeasure",
                dto => new object[] { dto.UnitOfMeasureId });

            // The key property here is the plain Id.
            await this.SyncUpdatedTable<CustomResourceDto, CustomResource>(
                "CustomResources",
                dto => new object[] { dto.Id });

            await this.SyncUpdatedTable<AttachmentTypeDto, AttachmentType>(
                "AttachmentTypes",
                dto => new object[] { dto.AttachmentTypeId });

            await this.SyncUpdatedTable<ClinicalParameterDto, ClinicalParameter>(
                "ClinicalParameters",
                dto => new object[] { dto.ClinicalParameterId });

            // CountryVatRules runs after both Countries and CountryVats.
            await this.SyncUpdatedTable<CountryVatRuleDto, CountryVatRule>(
                "CountryVatRules",
                dto => new object[] { dto.CountryVatRuleId });

            await this.SyncUpdatedTable<PurchaseOrderTypeDto, PurchaseOrderType>(
                "PurchaseOrderTypes",
                dto => new object[] { dto.PurchaseOrderTypeId });

            await this.SyncUpdatedTable<OrderTypeDto, OrderType>(
                "OrderTypes",
                dto => new object[] { dto.OrderTypeId });

            // FidelityRedemptionTypes runs before FidelityRedemptionRules. Both, and
            // FidelityCardTypes, run before the FidelityCards pull inside
            // SyncContactsAndFidelityCards.
            await this.SyncUpdatedTable<FidelityRedemptionTypeDto, FidelityRedemptionType>(
                "FidelityRedemptionTypes",
                dto => new object[] { dto.FidelityRedemptionTypeId });

            await this.SyncUpdatedTable<FidelityRedemptionRuleDto, FidelityRedemptionRule>(
                "FidelityRedemptionRules",
                dto => new object[] { dto.FidelityRedemptionRuleId });

            await this.SyncUpdatedTable<FidelityCardTypeDto, FidelityCardType>(
                "FidelityCardTypes",
                dto => new object[] { dto.FidelityCardTypeId });

            // PurchaseOrderStates and PurchaseOrderTypes both run above SyncInPurchaseOrders
            // further down.
            await this.SyncUpdatedTable<PurchaseOrderStateDto, PurchaseOrderState>(
                "PurchaseOrderStates",
                dto => new object[] { dto.PurchaseOrderStateId });

            // Features runs just before FeatureValues.
            await this.SyncUpdatedTable<FeatureDto, Feature>(
               "Features",
               dto => new object[] { dto.FeatureId });

            await this.SyncUpdatedTable<FeatureValueDto, FeatureValue>(
               "FeatureValues",
               dto => new object[] { dto.FeatureValueId });

            // Placed after Causes and CauseGroups.
            await this.SyncInDefaultCause();
            // The key property is IdLabelType, with the prefix first, unlike most ids here.
            await this.SyncUpdatedTable<LabelTypeDto, LabelType>(
               "LabelTypes",
               dto => new object[] { dto.IdLabelType },
                false);

            // The key property is GoodAppearanceId, with a singular Good, while the controller
            // name is GoodsAppearances.
            await this.SyncUpdatedTable<GoodsAppearanceDto, GoodsAppearance>(
               "GoodsAppearances",
               dto => new object[] { dto.GoodAppearanceId });

            // ClusterCategories and StoreClusters must both stay above SyncStoreClusterDetail.
            await this.SyncUpdatedTable<ClusterCategoryDto, ClusterCategory>(
               "ClusterCategories",
               dto => new object[] { dto.ClusterCategoryId });

            await this.SyncUpdatedTable<StoreClusterDto, StoreCluster>(
               "StoreClusters",
               dto => new object[] { dto.StoreClusterId });

            // Placed after StoreClusters and ClusterCategories.
            await this.SyncStoreClusterDetail();
            // ContactClusters runs here, and its ContactClusterDetails are pulled near the end of
            // the run.
            await this.SyncUpdatedTable<ContactClusterDto, ContactCluster>(
               "ContactClusters",
               dto => new object[] { dto.ContactClusterId });

            await this.SyncUpdatedTable<CarrierDto, Carrier>(
               "Carriers",
               dto => new object[] { dto.CarrierId });

            // Reports runs just before ReportParameters.
            await this.SyncUpdatedTable<ReportDto, Report>(
               "Reports",
               dto => new object[] { dto.ReportId });

            await this.SyncUpdatedTable<ReportParameterDto, ReportParameter>(
               "ReportParameters",
               dto => new object[] { dto.ReportParameterId });


            // The ten attribute tables follow one pattern. The controller and entity are
            // ProductAttributes followed by a digit, and the key is ProductAttribute plus that
            // digit plus Id, so ProductAttributes3 uses ProductAttribute3Id.
            await this.SyncUpdatedTable<ProductAttributes0Dto, ProductAttributes0>(
                "ProductAttributes0",
                dto => new object[] { dto.ProductAttribute0Id });
            await this.SyncUpdatedTable<ProductAttributes1Dto, ProductAttributes1>(
                "ProductAttributes1",
                dto => new object[] { dto.ProductAttribute1Id });
            await this.SyncUpdatedTable<ProductAttributes2Dto, ProductAttributes2>(
                "ProductAttributes2",
                dto => new object[] { dto.ProductAttribute2Id });
            await this.SyncUpdatedTable<ProductAttributes3Dto, ProductAttributes3>(
                "ProductAttributes3",
                dto => new object[] { dto.ProductAttribute3Id });
            await this.SyncUpdatedTable<ProductAttributes4Dto, ProductAttributes4>(
                "ProductAttributes4",
                dto => new object[] { dto.ProductAttribute4Id });
            await this.SyncUpdatedTable<ProductAttributes5Dto, ProductAttributes5>(
                "ProductAttributes5",
                dto => new object[] { dto.ProductAttribute5Id });
            await this.SyncUpdatedTable<ProductAttributes6Dto, ProductAttributes6>(
                "ProductAttributes6",
                dto => new object[] { dto.ProductAttribute6Id });
            await this.SyncUpdatedTable<ProductAttributes7Dto, ProductAttributes7>(
                "ProductAttributes7",
                dto => new object[] { dto.ProductAttribute7Id });
            await this.SyncUpdatedTable<ProductAttributes8Dto, ProductAttributes8>(
                "ProductAttributes8",
                dto => new object[] { dto.ProductAttribute8Id });
            await this.SyncUpdatedTable<ProductAttributes9Dto, ProductAttributes9>(
                "ProductAttributes9",
                dto => new object[] { dto.ProductAttribute9Id });

            // Layouts are pulled before products and price lists.
            await this.SyncLayouts();
            // Prescribers passes false, and the ClinicalStatus step below does the same.
            await this.SyncUpdatedTable<PrescriberDto, Prescriber>(
                "Prescribers",
                dto => new object[] { dto.PrescriberId },
                false);

            // Uses the big-payload path keyed on modify time instead of SyncUpdatedTable.
            await this.SyncInBigModifyTime<ClinicalStatusDto, ClinicalStatus>(
               "ClinicalStatus",
               dto => new object[] { dto.ClinicalStatusId },
                false);

            // Products and price lists come after every attribute, size, color and family table
            // above.
            await this.SyncProducts();
            // Price lists follow products in this sequence.
            await this.SyncPriceLists();
            // Tile menu categories are pulled before tile menu styles.
            await this.SyncTileMenuCategory();
            await this.SyncTileMenuStyle();
            // VoucherGenerators uses the two-argument form.
            await this.SyncUpdatedTable<VoucherGeneratorDto, VoucherGenerator>(
                "VoucherGenerators",
                dto => new object[] { dto.VoucherGeneratorId });

            // Promotions come after products and price lists.
            await this.SyncInPromotionsPOS();

            await this.SyncInTranslations();
            // ReorderPoints uses the big modify-time path with the two-argument form.
            await this.SyncInBigModifyTime<ReorderPointDto, ReorderPoint>(
                "ReorderPoints",
                dto => new object[] { dto.ReorderPointId });

            // Contacts and fidelity cards are pulled before addresses, work orders and orders.
            await this.SyncContactsAndFidelityCards();
            // Alternative addresses run after contacts, which are pulled in the step just above.
            await this.SyncAlternativeAddresses();
            // Work orders, entrance goods, store orders and purchase orders run one after another,
            // after contacts and every reference table.
            await this.SyncInWorkOrders();
            await this.SyncEntranceGoods();
            await this.SyncInStoreOrders();
            await this.SyncInPurchaseOrders();
            await this.SyncInTranslations();

            await this.SyncInStoreOrders();
            // Uses the big-payload path keyed on last update time, not modify time.
            await SyncInBigLastUpdateTime<ContactClusterDetailDto, ContactClusterDetail>(
                "ContactClusterDetails",
                dto => new object[] { dto.ContactClusterDetailId });
            // Item templates run just before product containers.
            await SyncInItemTemplates();
            // Product containers run after ProductContainerTypes and after every product table.
            // This step also commits its own detail-row deletions.
            await SyncInProductContainers();
            // StoreVisitors uses the big modify-time path, after Stores.
            await this.SyncInBigModifyTime<StoreVisitorDto, StoreVisitor>(
                "StoreVisitors",
                dto => new object[] { dto.StoreVisitorId }
                );
            // External movements are the last data step of the run.
            await SyncInExternalMovements();
            // Logged only when every step above has completed without throwing.
            _logger.LogInformation("Sync Ended.");
        }

        /// <summary>
        /// Contacts are fetched, then fidelity cards. Each goes through the last-update-time path,
        /// keyed on a code property rather than a numeric id.
        /// </summary>
        private async Task SyncContactsAndFidelityCards()
        {
            // The key selector returns ContactCode, so the local Contact rows are matched by that
            // code.
            await SyncInBigLastUpdateTime<ContactDto, Contact>("Contacts", dto => new object[] { dto.ContactCode });
            // The key selector returns FidelityCardCode. This call runs only after the Contacts
            // call has completed.
            await SyncInBigLastUpdateTime<FidelityCardDto, FidelityCard>("FidelityCards", dto => new object[] { dto.FidelityCardCode });
        }

        /// <summary>
        /// Pulls only movements changed since the newest local ModifyTime, then upserts them by
        /// MovementId.
        /// </summary>
        private async Task SyncInExternalMovements()
        {
            // This is the bare route. The lastUpdateTime query parameter is appended a few lines
            // below.
            string controller = $"Movements\\ExternalMovements";
            // Max gives null on an empty table. The 1900-01-01 fallback then requests every row.
            DateTime lastUpdateTime = _context.Movements.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
            // The "o" round-trip format keeps the full fraction of a second, for example
            // 1900-01-01T00:00:00.0000000. It is escaped because it contains ':' and may contain
            // '+'.
            controller += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
            // The second type argument is the local entity type, matching the later UpsertDtos
            // call.
            List<MovementDto>? dtos = await GetBigDtos<MovementDto, Movement>(controller);
            // This passes false and the already fetched list as the last two arguments, the same
            // shape SyncInProductContainers uses.
            await UpsertDtos<MovementDto, Movement>("Movements", 
                dto => new object[] { dto.MovementId }, false, dtos);
        }

        /// <summary>
        /// Pulls changed containers and upserts them. The local detail rows of the containers
        /// pulled are removed first.
        /// </summary>
        private async Task SyncInProductContainers()
        {
            // The route is built the same way as in SyncInExternalMovements, from the newest local
            // ModifyTime.
            string controller = $"ProductContainers";
            // An empty local table falls back to 1900-01-01, so all containers are requested.
            DateTime lastUpdateTime = _context.ProductContainers.Max(x => x.ModifyTime) ?? new DateTime(1900, 1, 1);
            // EscapeDataString turns each ':' in the round-trip time into %3A and a '+' offset
            // into %2B, so the value reaches the server intact.
            controller += $"?lastUpdateTime={Uri.EscapeDataString(lastUpdateTime.ToString("o"))}";
            // The fetched list feeds both the detail deletion and the upsert, so only one request
            // is made.
            List<ProductContainerDto>? dtos = await GetBigDtos<ProductContainerDto, ProductContainer>(controller);
            // Runs before any local row is deleted. A failure here leaves the details in place.
            CheckDtos(dtos, "ProductContainers");

            // Only the ProductContainerDetail rows of the containers fetched are deleted. This
            // happens in its own SaveChanges, before the upsert starts.
            await DeleteProductContainerDetails(dtos.Select(x => x.ProductContainerId).ToList());
            // The deletion is already saved when this runs. If the upsert throws, the fetched
            // containers have lost their local detail rows and the rest of StartSyncIn is skipped.
            await UpsertDtos<ProductContainerDto, ProductContainer>("ProductContainers", dto => new object[] { dto.ProductContainerId },
                false, dtos);
        }

        /// <summary>
        /// Removes the ProductContainerDetail rows of the given containers from the local store.
        /// </summary>
        private async Task DeleteProductContainerDetails(List<int> productContainerIds)
        {
            // The rows are loaded into memory so that each row can be tracked and deleted.
            var details = _context.Set<ProductContainerDetail>().Where(x => productContainerIds.Contains(x.ProductContainerId)).ToList();
            // An empty id list matches no rows, so nothing is marked for removal. SaveChangesAsync
            // below still runs and commits any other pending changes.
            _context.RemoveRange(details);
            // Commits the deletions at once. Any other pending changes on the shared context are
            // committed in the same call.
            await _context.SaveChangesAsync();
        }
    }
}
