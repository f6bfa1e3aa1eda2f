/*
 * EF Core entity classes for reference tables, plus two small interfaces that expose a nullable
 * timestamp. Most int-keyed classes mark their key [DatabaseGenerated(None)], so ids arrive with
 * the data and are stored unchanged. [Key] is added where the id's name escapes EF Core's
 * convention of Id or type name plus Id. Guid-keyed classes get a value from EF Core on insert
 * only when left at Guid.Empty, and string keys are never generated. CurrenciesRate is the one
 * composite key here.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace Entities.Entities;

// Master tables that head office owns and the store only reads.

public interface IModifyTime
{
    DateTime? ModifyTime { get; }
}

/// <summary>
/// Implemented by Promotion, Article, Category, Article2Category, Barcode, SpecialOperation,
/// SpecialOffer and SpecialOffer2Article. TableUpdate, Layout and StoreItem have a LastUpdateTime
/// property but do not list this interface.
/// </summary>
public interface ILastUpdateTime
{
    DateTime? LastUpdateTime { get; }
}

public class TableUpdate
{
    /// <summary>
    /// Keyed by table name, so each name holds at most one timestamp, and a second row for the same
    /// name is a duplicate key.
    /// </summary>
    [Key]
    public string TableName { get; set; } = null!;
    public DateTime? LastUpdateTime { get; set; }
}

public class BarcodeType
{
    /// <summary>
    /// This pattern recurs through most classes below. None turns off EF Core's default of
    /// generating a lone int key on insert, so an id of 0 is inserted as 0. A generated key would
    /// instead have treated 0 as unset and let the database choose.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int BarcodeTypeId { get; set; }
}

public class AccountType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int AccountTypeId { get; set; }
}

public class CauseGroup
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CauseGroupId { get; set; }
    public string? Name { get; set; }
}

public class Cause
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CauseId { get; set; }
    public string? Name { get; set; }
}

public class Currency
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CurrencyId { get; set; }
}

/// <summary>
/// The key is the currency pair. Rates for 1 against 2 and for 2 against 1 are distinct rows, and
/// no value is generated for either part.
/// </summary>
[PrimaryKey(nameof(CurrencyId), nameof(RefCurrencyId))]
public class CurrenciesRate
{
    public int CurrencyId { get; set; }
    public int RefCurrencyId { get; set; }
}

public class Language
{
    /// <summary>
    /// A string key found through the LanguageId convention. Strings are not generated, so it has
    /// to be set before saving.
    /// </summary>
    public string LanguageId { get; set; } = null!;
}

public class Country
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CountryId { get; set; }
}

public class CompanyType
{
    /// <summary>
    /// Code matches no naming convention, hence [Key]. As a string key it must be supplied.
    /// </summary>
    [Key]
    public string Code { get; set; } = null!;
}

public class Bank
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int BankId { get; set; }
}

public class Company
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CompanyId { get; set; }
}

public class CurrencyDivision
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CurrencyDivisionId { get; set; }
}

public class DiscountCause
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int DiscountCauseId { get; set; }
    public string? Name { get; set; }
}

public class ReturnProductReason
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ReturnProductReasonId { get; set; }
    public string? Name { get; set; }
}

public class ProducerType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProducerTypeId { get; set; }
}

public class Producer
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProducerId { get; set; }
}

public class ProducerLine
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProducerLineId { get; set; }
}

public class Vat
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int VatId { get; set; }
}

public class CountryVat
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CountryVatId { get; set; }
}

public class SizeClass
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int SizeClassId { get; set; }
}

public class Size
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int SizeId { get; set; }
}

public class ProductFamily
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductFamilyId { get; set; }
    public string? Name { get; set; }
}

public class FiscalExpenseType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int FiscalExpenseTypeId { get; set; }
}

public class ProductSubfamily
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductSubfamilyId { get; set; }
    public string? Name { get; set; }
}

public class ProductType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductTypeId { get; set; }
}

public class Season
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int SeasonId { get; set; }
    public string? Name { get; set; }
}

public class Store
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StoreId { get; set; }
    /// <summary>
    /// A plain int column with no navigation or attribute declared here, stored as 0 when unset.
    /// </summary>
    public int CompanyId { get; set; }
}

public class ColorGroup
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ColorGroupId { get; set; }
}

public class Color
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ColorId { get; set; }
}

public class StyleAttribute
{
    /// <summary>
    /// [Key] is needed because AttributeId is not StyleAttributeId, and None is needed because the
    /// key is an int.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int AttributeId { get; set; }
}

public class ProductContainerType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductContainerTypeId { get; set; }
    public string? Name { get; set; }
}

public class PosPaymentType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int PosPaymentTypeId { get; set; }
    public string? Name { get; set; }
}

public class PromotionType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int PromotionTypeId { get; set; }
    public string? Name { get; set; }
}

public class City
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CityId { get; set; }
}

public class SecuritySystemUser
{
    /// <summary>
    /// Oid matches no naming convention, so [Key] is required. A Guid key left at Guid.Empty gets a
    /// new value from EF Core on insert, while a set value is kept.
    /// </summary>
    [Key]
    public Guid Oid { get; set; }
}

public class SaleTarget
{
    /// <summary>
    /// The plural SaleTargetsId misses the SaleTargetId convention, so the key is declared.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int SaleTargetsId { get; set; }
}

public class SecuritySystemRole
{
    [Key]
    public Guid Oid { get; set; }
}

public class SecuritySystemUserUsersSecuritySystemRoleRole
{
    [Key]
    public Guid Oid { get; set; }
}

public class Linkage
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int LinkageId { get; set; }
}

public class ProductGroup
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductGroupId { get; set; }
}

public class Material
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int MaterialId { get; set; }
    public string? Name { get; set; }
}

public class Theme
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ThemeId { get; set; }
}

public class Event
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int EventId { get; set; }
}

public class Seasonality
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int SeasonalityId { get; set; }
}

public class Composition
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CompositionId { get; set; }
}

public class OriginCountry
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int OriginCountryId { get; set; }
}

public class StoreSetup
{
    /// <summary>
    /// There is no None here, so EF Core treats StoreSetupId as generated on insert, unlike the ids
    /// around it. An id of 0 is taken as unset.
    /// </summary>
    public int StoreSetupId { get; set; }
    public int StoreId { get; set; }
    public string? ParameterName { get; set; }
    public string? ParameterAttribute { get; set; }
    public bool IsSystemSetting { get; set; }
}

public class CustomsCode
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CustomsCodeId { get; set; }
}

public class SecuritySystemUserUsersStore
{
    [Key]
    public Guid Oid { get; set; }
}

public class AccountantKeysCategory
{
    /// <summary>
    /// The convention would look for AccountantKeysCategoryId. The singular AccountantKeyCategoryId
    /// does not match, hence [Key].
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int AccountantKeyCategoryId { get; set; }
}

public class AccountantKey
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int AccountantKeyId { get; set; }
}

public class SecuritySystemPermissionsCategory
{
    /// <summary>
    /// CategoryId does not match SecuritySystemPermissionsCategoryId, so the key is declared.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CategoryId { get; set; }
}

public class SecuritySystemPermission
{
    [Key]
    public Guid Oid { get; set; }
}

public class SecuritySystemRolePermission
{
    [Key]
    public Guid Oid { get; set; }
}

public class MoneyMovementType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int MoneyMovementTypeId { get; set; }
}

public class Zone
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ZoneId { get; set; }
}

public class UnitsOfMeasure
{
    /// <summary>
    /// UnitOfMeasureId drops the s of UnitsOfMeasure, so the convention misses it.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int UnitOfMeasureId { get; set; }
}

public class CustomResource
{
    /// <summary>
    /// Id alone satisfies the convention, so only None is needed.
    /// </summary>
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int Id { get; set; }
}

public class AttachmentType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int AttachmentTypeId { get; set; }
}

public class ClinicalParameter
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ClinicalParameterId { get; set; }
}

public class CountryVatRule
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CountryVatRuleId { get; set; }
}

public class PurchaseOrderType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int PurchaseOrderTypeId { get; set; }
}

public class OrderType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int OrderTypeId { get; set; }
}

public class FidelityRedemptionType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int FidelityRedemptionTypeId { get; set; }
    public string? Name { get; set; }
}

public class FidelityRedemptionRule
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int FidelityRedemptionRuleId { get; set; }
}

public class FidelityCardType
{
    /// <summary>
    /// Fits the convention. As a Guid, EF Core fills it on insert only when it is left at
    /// Guid.Empty.
    /// </summary>
    public Guid FidelityCardTypeId { get; set; }
    public string? Name { get; set; }
}

public class PurchaseOrderState
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int PurchaseOrderStateId { get; set; }
}

public class PaymentType
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int PaymentTypeId { get; set; }
    public string? Name { get; set; }
}

public class Feature
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int FeatureId { get; set; }
    public string? Name { get; set; }
}

public class FeatureValue
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int FeatureValueId { get; set; }
    public string? Value { get; set; }
}

public class DefaultCause
{
    /// <summary>
    /// Like StoreSetup and StoreClusterDetail, this class keeps EF Core's generated-on-insert
    /// default for its int key.
    /// </summary>
    public int DefaultCauseId { get; set; }
}

public class LabelType
{
    /// <summary>
    /// IdLabelType puts Id first, so it matches neither Id nor LabelTypeId and [Key] is required.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int IdLabelType { get; set; }
}

public class GoodsAppearance
{
    /// <summary>
    /// GoodAppearanceId drops the s of GoodsAppearance, so the key is declared.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int GoodAppearanceId { get; set; }
    public string? Name { get; set; }
}

public class ClusterCategory
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ClusterCategoryId { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
}

public class StoreCluster
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int StoreClusterId { get; set; }
    public int ClusterCategoryId { get; set; }
}

public class StoreClusterDetail
{
    /// <summary>
    /// The detail's own id is generated on insert, unlike the cluster's. StoreClusterId and StoreId
    /// link it to a cluster and a store only as plain int columns.
    /// </summary>
    public int StoreClusterDetailId { get; set; }
    public int StoreClusterId { get; set; }
    public int StoreId { get; set; }
}

public class ContactCluster
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ContactClusterId { get; set; }
}

public class Carrier
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int CarrierId { get; set; }
}

public class Report
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ReportId { get; set; }
}

public class ReportParameter
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ReportParameterId { get; set; }
}

public class ProductAttributes0
{
    /// <summary>
    /// The same applies to all ten ProductAttributes classes. ProductAttribute0Id lacks the s of
    /// ProductAttributes0, so the convention finds no key and [Key] is declared alongside None.
    /// </summary>
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute0Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes1
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute1Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes2
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute2Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes3
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute3Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes4
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute4Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes5
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute5Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes6
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute6Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes7
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute7Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes8
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute8Id { get; set; }
    public string? Name { get; set; }
}

public class ProductAttributes9
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ProductAttribute9Id { get; set; }
    public string? Name { get; set; }
}

public class Prescriber
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int PrescriberId { get; set; }
}

/// <summary>
/// The only class in this file that implements IModifyTime.
/// </summary>
public class ClinicalStatus : IModifyTime
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int ClinicalStatusId { get; set; }
    public DateTime? ModifyTime { get; set; }
}

public class VoucherGenerator
{
    [DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int VoucherGeneratorId { get; set; }
    public string? Name { get; set; }
}
